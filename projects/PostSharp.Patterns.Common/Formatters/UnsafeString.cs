using System;

namespace PostSharp.Patterns.Formatters
{
    /// <summary>
    /// A string that stands in the buffer of an <see cref="UnsafeStringBuilder"/> (UTF-16 characters, pinned), so
    /// that it can be read through a pointer without a copy. Until <see cref="MakeImmutable"/> is called, it stands in
    /// the buffer of the builder that made it, and a change of that builder changes it.
    /// </summary>
    public sealed unsafe class UnsafeString
    {
        private string immutableValue;

        internal UnsafeString( UnsafeStringBuilder stringBuilder, int length )
        {
            this.StringBuilder = stringBuilder;
            this.Length = length;
        }

        /// <summary>
        /// Initializes an <see cref="UnsafeString"/> that holds a copy of a string.
        /// </summary>
        public UnsafeString( string value )
        {
            this.SetOwnCopy( value ?? "" );
        }

        /// <summary>
        /// Gets the builder whose buffer holds the characters.
        /// </summary>
        public UnsafeStringBuilder StringBuilder { get; private set; }

        /// <summary>
        /// Gets a pointer to the first character.
        /// </summary>
        public IntPtr Buffer => this.StringBuilder.Buffer;

        /// <summary>
        /// Gets the number of characters.
        /// </summary>
        public int Length { get; private set; }

        /// <summary>
        /// Gets whether the string holds its own copy of the characters.
        /// </summary>
        public bool IsImmutable => this.immutableValue != null;

        /// <summary>
        /// Copies the characters, so that later changes of the builder they come from no longer affect this string.
        /// </summary>
        public void MakeImmutable()
        {
            if ( this.immutableValue == null )
            {
                this.SetOwnCopy( this.ToString() );
            }
        }

        private void SetOwnCopy( string value )
        {
            var stringBuilder = new UnsafeStringBuilder( Math.Max( 1, value.Length ) );
            stringBuilder.Append( value );
            stringBuilder.SetNullTermination();
            this.StringBuilder = stringBuilder;
            this.Length = value.Length;
            this.immutableValue = value;
        }

        public override string ToString() => this.immutableValue ?? new string( (char*) this.Buffer, 0, this.Length );
    }
}
