/*
 * An object that writes its own text into a string builder for a formatting role.
 */
using System;

namespace PostSharp.Patterns.Formatters
{
    public interface IFormattable
    {
        void Format( UnsafeStringBuilder stringBuilder, FormattingRole role );
    }
}
