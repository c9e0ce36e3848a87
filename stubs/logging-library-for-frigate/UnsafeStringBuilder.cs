// Stands in for the logging library's UnsafeStringBuilder (PostSharp.Patterns.Formatters) until the logging library
// builds; the log-file project then references it and drops this folder. Members: those the log-file code calls.
using System;
using System.Runtime.InteropServices;

namespace PostSharp.Patterns.Formatters
{
    /// <summary>
    /// Builds a string in a pinned buffer of fixed capacity, which <see cref="ToUnsafeString"/> exposes without copying.
    /// </summary>
    internal sealed class UnsafeStringBuilder : IDisposable
    {
        private readonly char[] chars;
        private readonly bool throwOnOverflow;
        private readonly UnsafeStringBuilderPool pool;
        private GCHandle handle;

        internal UnsafeStringBuilder( int capacity, bool throwOnOverflow, UnsafeStringBuilderPool pool )
        {
            // One more character for the terminating null.
            this.chars = new char[capacity + 1];
            this.handle = GCHandle.Alloc( this.chars, GCHandleType.Pinned );
            this.throwOnOverflow = throwOnOverflow;
            this.pool = pool;
        }

        public int Length { get; private set; }

        /// <summary>
        /// Appends a string. Returns <c>false</c> (or throws, if the builder was made so) when it does not fit;
        /// the part that fits is appended.
        /// </summary>
        public bool Append( string value )
        {
            if ( value == null )
            {
                return true;
            }

            var count = Math.Min( value.Length, this.chars.Length - 1 - this.Length );
            value.CopyTo( 0, this.chars, this.Length, count );
            this.Length += count;

            if ( count < value.Length )
            {
                if ( this.throwOnOverflow )
                {
                    throw new OverflowException( "The string builder is full." );
                }

                return false;
            }

            return true;
        }

        public void Clear() => this.Length = 0;

        public UnsafeString ToUnsafeString()
        {
            this.chars[this.Length] = '\0';
            return new UnsafeString( this.handle.AddrOfPinnedObject(), this.Length );
        }

        public override string ToString() => new string( this.chars, 0, this.Length );

        /// <summary>
        /// Returns the builder to its pool.
        /// </summary>
        public void Dispose() => this.pool.ReturnInstance( this );
    }
}
