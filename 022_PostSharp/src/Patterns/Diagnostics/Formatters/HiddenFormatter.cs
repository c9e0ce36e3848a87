/*
 * Masks any value by writing the same fixed string whatever the input, through one shared instance
 * per type argument since the constructor is private.
 */
using System.Linq;
using PostSharp.Patterns.Formatters;

namespace PostSharp.Patterns.Diagnostics.Formatters
{
    /// <summary>
    /// Formatter of hidden objects (generates always the same string).
    /// </summary>
    public class HiddenFormatter<T> : Formatter<T>, IOverrideFormatter
    {
        private HiddenFormatter()
        {
        }

        internal const string HiddenString = "*******";

        public static HiddenFormatter<T> Instance { get; } = new HiddenFormatter<T>();

        public override void Write(UnsafeStringBuilder stringBuilder, T value)
        {
            stringBuilder.Append(HiddenString);
        }
    }
}
