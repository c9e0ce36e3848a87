/*
 * Wraps a plain value in an already completed ValueTask for async-shaped returns.
 */
using System.Threading.Tasks;

namespace PostSharp.Settings.Utilities.ValueTaskConversion
{
    public static class ValueTaskExtensions
    {
        public static ValueTask<T> ToValueTask<T>( this T value ) => new ValueTask<T>( value );
    }
}
