/*
 * Formatters append values to a string builder; the contravariant generic form lets a formatter
 * for a base type accept values of derived types.
 */
using System.Runtime.CompilerServices;

namespace PostSharp.Patterns.Formatters
{
    public interface IFormatter
    {
        void Write( UnsafeStringBuilder stringBuilder, object value );
        FormatterAttributes Attributes { get; }
    }


    public interface IFormatter<in T> : IFormatter
    {
        void Write( UnsafeStringBuilder stringBuilder, T value );

    }
}
