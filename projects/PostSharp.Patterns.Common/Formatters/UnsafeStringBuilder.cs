using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace PostSharp.Patterns.Formatters
{
    /// <summary>
    /// Builds a string in a pinned buffer of UTF-16 characters, so that the text can be handed on (as an
    /// <see cref="UnsafeString"/>) to code that reads it through a pointer, without a copy. The buffer has a maximal
    /// size; when it is full, further text is dropped, unless the builder extends itself.
    /// </summary>
    public sealed unsafe class UnsafeStringBuilder : IDisposable
    {
        private readonly UnsafeStringBuilderPool pool;
        private char[] array;
        private GCHandle handle;
        private char* start;
        private char* current;
        private char* end;

        /// <summary>
        /// Initializes a new <see cref="UnsafeStringBuilder"/>.
        /// </summary>
        /// <param name="maxSize">Number of characters that the buffer holds.</param>
        /// <param name="autoExtend">Whether the buffer grows when the text does not fit; otherwise the text is cut.</param>
        /// <param name="uppercase">Whether hexadecimal numbers are written with upper-case digits.</param>
        public UnsafeStringBuilder( int maxSize = 2048, bool autoExtend = false, bool uppercase = false )
            : this( maxSize, autoExtend, null )
        {
            this.Uppercase = uppercase;
        }

        internal UnsafeStringBuilder( int maxSize, bool autoExtend, UnsafeStringBuilderPool pool )
        {
            if ( maxSize <= 0 )
            {
                throw new ArgumentOutOfRangeException( nameof(maxSize) );
            }

            this.AutoExtend = autoExtend;
            this.pool = pool;
            this.Allocate( maxSize );
        }

        private void Allocate( int capacity )
        {
            var oldLength = this.current - this.start;
            var newArray = new char[capacity + 1];
            var newHandle = GCHandle.Alloc( newArray, GCHandleType.Pinned );

            if ( this.array != null )
            {
                Array.Copy( this.array, newArray, oldLength );
                this.handle.Free();
            }

            this.array = newArray;
            this.handle = newHandle;
            this.start = (char*) newHandle.AddrOfPinnedObject();
            this.current = this.start + oldLength;
            this.end = this.start + capacity;
        }

        /// <summary>
        /// Gets the number of characters that the buffer holds.
        /// </summary>
        public int Capacity => (int) ( this.end - this.start );

        /// <summary>
        /// Gets the number of characters written.
        /// </summary>
        public int Length => (int) ( this.current - this.start );

        /// <summary>
        /// Gets whether the buffer grows when the text does not fit.
        /// </summary>
        public bool AutoExtend { get; }

        /// <summary>
        /// Gets whether hexadecimal numbers are written with upper-case digits.
        /// </summary>
        public bool Uppercase { get; }

        /// <summary>
        /// Gets whether text has been dropped because the buffer was full.
        /// </summary>
        public bool IsTruncated { get; private set; }

        /// <summary>
        /// Gets a pointer to the first character.
        /// </summary>
        public IntPtr Buffer => (IntPtr) this.start;

        /// <summary>
        /// Makes room for <paramref name="count"/> more characters and returns how many fit.
        /// </summary>
        private int Reserve( int count )
        {
            this.CheckNotDisposed();

            var free = (int) ( this.end - this.current );

            if ( count <= free )
            {
                return count;
            }

            if ( this.AutoExtend )
            {
                this.Allocate( Math.Max( this.Capacity * 2, this.Length + count ) );
                return count;
            }

            this.IsTruncated = true;
            return free;
        }

        private void CheckNotDisposed()
        {
            if ( this.array == null )
            {
                throw new ObjectDisposedException( nameof(UnsafeStringBuilder) );
            }
        }

        /// <summary>
        /// Gets or sets a character of the text.
        /// </summary>
        public char this[ int index ]
        {
            get
            {
                if ( index < 0 || index >= this.Length )
                {
                    throw new ArgumentOutOfRangeException( nameof(index) );
                }

                return this.start[index];
            }
            set
            {
                if ( index < 0 || index >= this.Length )
                {
                    throw new ArgumentOutOfRangeException( nameof(index) );
                }

                this.start[index] = value;
            }
        }

        public void Append( char c )
        {
            if ( this.Reserve( 1 ) == 1 )
            {
                *this.current = c;
                this.current++;
            }
        }

        public void Append( char c1, char c2 )
        {
            this.Append( c1 );
            this.Append( c2 );
        }

        public void Append( char c1, char c2, char c3 )
        {
            this.Append( c1 );
            this.Append( c2 );
            this.Append( c3 );
        }

        public void Append( char c1, char c2, char c3, char c4 )
        {
            this.Append( c1 );
            this.Append( c2 );
            this.Append( c3 );
            this.Append( c4 );
        }

        public void Append( char c, int repeat )
        {
            for ( var i = 0; i < repeat; i++ )
            {
                this.Append( c );
            }
        }

        public void Append( char* chars, int count )
        {
            var fit = this.Reserve( count );

            for ( var i = 0; i < fit; i++ )
            {
                this.current[i] = chars[i];
            }

            this.current += fit;
        }

        public void Append( string s )
        {
            if ( s == null )
            {
                return;
            }

            fixed ( char* chars = s )
            {
                this.Append( chars, s.Length );
            }
        }

        public void Append( string s, int startIndex, int length )
        {
            if ( s == null )
            {
                return;
            }

            fixed ( char* chars = s )
            {
                this.Append( chars + startIndex, length );
            }
        }

        public void Append( char[] chars )
        {
            if ( chars != null )
            {
                this.Append( chars, 0, chars.Length );
            }
        }

        public void Append( char[] chars, int startIndex, int length )
        {
            if ( chars == null || length == 0 )
            {
                return;
            }

            fixed ( char* p = &chars[startIndex] )
            {
                this.Append( p, length );
            }
        }

        public void Append( ArraySegment<char> chars ) => this.Append( chars.Array, chars.Offset, chars.Count );

        public void Append( in CharSpan chars ) => chars.AppendTo( this );

        public void Append( UnsafeString s )
        {
            if ( s != null )
            {
                this.Append( (char*) s.Buffer, s.Length );
            }
        }

        public void Append( UnsafeStringBuilder other )
        {
            if ( other != null )
            {
                this.Append( other.start, other.Length );
            }
        }

        public void Append( bool value ) => this.Append( value ? "true" : "false" );

        public void Append( byte value ) => this.Append( (ulong) value );

        public void Append( sbyte value ) => this.Append( (long) value );

        public void Append( short value ) => this.Append( (long) value );

        public void Append( ushort value ) => this.Append( (ulong) value );

        public void Append( int value ) => this.Append( (long) value );

        public void Append( uint value ) => this.Append( (ulong) value );

        public void Append( long value )
        {
            if ( value < 0 )
            {
                this.Append( '-' );

                // The negation of long.MinValue does not fit in a long; it does in an ulong.
                this.Append( (ulong) ( -( value + 1 ) ) + 1 );
            }
            else
            {
                this.Append( (ulong) value );
            }
        }

        public void Append( ulong value )
        {
            var digits = stackalloc char[20];
            var count = 0;

            do
            {
                digits[19 - count] = (char) ( '0' + (int) ( value % 10 ) );
                value /= 10;
                count++;
            }
            while ( value != 0 );

            this.Append( digits + 20 - count, count );
        }

        public void Append( float value ) => this.Append( value.ToString( CultureInfo.InvariantCulture ) );

        public void Append( double value ) => this.Append( value.ToString( CultureInfo.InvariantCulture ) );

        public void Append( decimal value ) => this.Append( value.ToString( CultureInfo.InvariantCulture ) );

        public void Append( object value )
        {
            switch ( value )
            {
                case null:
                    return;

                case string s:
                    this.Append( s );
                    return;

                case System.IFormattable formattable:
                    this.Append( formattable.ToString( null, CultureInfo.InvariantCulture ) );
                    return;

                default:
                    this.Append( value.ToString() );
                    return;
            }
        }

        /// <summary>
        /// Writes a number in hexadecimal digits.
        /// </summary>
        public void AppendHex( ulong value )
        {
            var digits = this.Uppercase ? "0123456789ABCDEF" : "0123456789abcdef";
            var buffer = stackalloc char[16];
            var count = 0;

            do
            {
                buffer[15 - count] = digits[(int) ( value & 0xf )];
                value >>= 4;
                count++;
            }
            while ( value != 0 );

            this.Append( buffer + 16 - count, count );
        }

        public void Clear()
        {
            this.CheckNotDisposed();
            this.current = this.start;
            this.IsTruncated = false;
        }

        /// <summary>
        /// Cuts the text to <paramref name="length"/> characters.
        /// </summary>
        public void Truncate( int length )
        {
            if ( length < this.Length )
            {
                this.current = this.start + length;
            }
        }

        /// <summary>
        /// Returns an <see cref="UnsafeString"/> that points to the current text (followed by a null character). The
        /// <see cref="UnsafeString"/> sees later changes of the builder unless it is made immutable.
        /// </summary>
        public UnsafeString ToUnsafeString()
        {
            this.SetNullTermination();
            return new UnsafeString( this, this.Length );
        }

        /// <summary>
        /// Writes a null character after the text (the buffer keeps room for it), for readers of null-terminated strings.
        /// </summary>
        public void SetNullTermination()
        {
            this.CheckNotDisposed();
            *this.current = '\0';
        }

        public override string ToString() => this.array == null ? "" : new string( this.start, 0, this.Length );

        internal void Free()
        {
            if ( this.array != null )
            {
                this.handle.Free();
                this.array = null;
                this.start = this.current = this.end = null;
            }
        }

        /// <summary>
        /// Gives the builder back to the pool it comes from, or frees its buffer.
        /// </summary>
        public void Dispose()
        {
            if ( this.pool != null && this.array != null )
            {
                this.pool.ReturnInstance( this );
            }
            else
            {
                this.Free();
                GC.SuppressFinalize( this );
            }
        }

        ~UnsafeStringBuilder()
        {
            if ( this.array != null )
            {
                this.handle.Free();
            }
        }
    }
}
