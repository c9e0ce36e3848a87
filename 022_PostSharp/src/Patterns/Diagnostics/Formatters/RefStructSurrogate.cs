using System;
using PostSharp.Patterns.Formatters;

namespace PostSharp.Patterns.Diagnostics.Formatters
{
    /// <summary>
    /// Surrogate for a value type that could not be boxed, for instance because it is a
    /// ref type.
    /// </summary>
    public struct RefStructSurrogate : PostSharp.Patterns.Formatters.IFormattable
    {
        private readonly string toStringValue;

        public RefStructSurrogate( string toStringValue )
        {
            this.toStringValue = toStringValue;
        }

        public void Format( UnsafeStringBuilder stringBuilder, FormattingRole role )
        {
            if ( this.toStringValue == null )
            {
                stringBuilder.Append( 'n', 'u', 'l', 'l' );
            }
            else
            {
                stringBuilder.Append( '{' );
                stringBuilder.Append( this.toStringValue );
                stringBuilder.Append( '}' );
            }
        }

        public override string ToString()
        {
            return this.toStringValue;
        }
    }
}
