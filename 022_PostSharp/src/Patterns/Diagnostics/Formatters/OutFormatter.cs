/*
 * Writes the placeholder "<out>" in place of any value, through one shared instance per type
 * argument since the constructor is private.
 */
using System.Linq;
using PostSharp.Patterns.Formatters;

namespace PostSharp.Patterns.Diagnostics.Formatters
{
    /// <summary>
    /// Formatter of <c>out</c> arguments.
    /// </summary>
    public class OutFormatter<T> : Formatter<T>, IOverrideFormatter
    {
        public static OutFormatter<T> Instance { get; } = new OutFormatter<T>();

        private OutFormatter()
        {
        }

        public override void Write(UnsafeStringBuilder stringBuilder, T value)
        {
            stringBuilder.Append("<out>");
        }
    }
}
