/*
 * Carries a string captured from a value and formats it in braces, as {text}, or as null when no
 * string was given.
 */
using PostSharp.Patterns.Formatters;
using System;

namespace PostSharp.Patterns.Diagnostics.Formatters
{
    public struct RefStructSurrogate : IFormattable
    {
        private readonly string toStringValue;

        public RefStructSurrogate( string toStringValue )
        {
            this.toStringValue = toStringValue;
        }

        /// <summary>
        /// role is ignored, so the output is the same for every formatting role.
        /// </summary>
        public void Format( UnsafeStringBuilder stringBuilder, FormattingRole role )
        {
            if (toStringValue == null)
            {
                stringBuilder.Append('n', 'u', 'l', 'l');
            }
            else
            {
                stringBuilder.Append('{');
                stringBuilder.Append(toStringValue);
                stringBuilder.Append('}');
            }
        }

        /// <summary>
        /// Returns the raw captured text without the braces that Format adds, or null when none was
        /// given.
        /// </summary>
        public override string ToString() => toStringValue;
    }
}
