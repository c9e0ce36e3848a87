/*
 * CharSpan stores a string or a char array together with a start index and a length, without
 * copying the characters. Its conversions all branch on the stored object. A null array gives a
 * default segment, appends nothing, or gives a null string. A char array is used directly. Any
 * other value is cast to string.
 */
using System;

namespace PostSharp.Patterns.Formatters
{
    /// <summary>
    /// A range of characters of a string or of a character array, passed without copying.
    /// </summary>
    public readonly struct CharSpan
    {
        

        /// <summary>
        /// A null string gives Length 0 and a null span; "abc" gives StartIndex 0 and Length 3.
        /// </summary>
        public CharSpan( string s ) : this( s, 0, s?.Length ?? 0 )
        {
        }

        /// <summary>
        /// The range is not checked here; a bad range throws only later, when Substring,
        /// ToCharArray or the string constructor reads it.
        /// </summary>
        public CharSpan( string s, int startIndex, int length )
        {
            this.Array = s;
            this.StartIndex = startIndex;
            this.Length = length;
        }

        public CharSpan( char[] array, int startIndex, int length )
        {
            this.Array = array;
            this.StartIndex = startIndex;
            this.Length = length;
        }

        /// <summary>
        /// A default ArraySegment has a null Array, so it yields a null span rather than an empty
        /// one.
        /// </summary>
        public CharSpan( ArraySegment<char> segment ) : this( segment.Array, segment.Offset, segment.Count )
        {
        }

        /// <summary>
        /// Gets the string or character array that holds the characters.
        /// </summary>
        public object Array { get; }

        public int StartIndex { get; }

        public int Length { get; }

        /// <summary>
        /// Gets whether the span refers to nothing (unlike an empty span).
        /// </summary>
        public bool IsNull => this.Array == null;

        public static implicit operator CharSpan( string s ) => new CharSpan( s );

        public static implicit operator CharSpan( ArraySegment<char> segment ) => new CharSpan( segment );

        public ArraySegment<char> ToCharArraySegment()
        {
            switch ( this.Array )
            {
                case null:
                    return default;

                case char[] array:
                    return new ArraySegment<char>( array, this.StartIndex, this.Length );

                // A string cannot be shared as a char array, so its range is copied into a new
                // array; the segment then starts at offset 0.
                default:
                    return new ArraySegment<char>( ( (string) this.Array ).ToCharArray( this.StartIndex, this.Length ) );
            }
        }

        internal void AppendTo( UnsafeStringBuilder stringBuilder )
        {
            switch ( this.Array )
            {
                case null:
                    return;

                case char[] array:
                    stringBuilder.Append( array, this.StartIndex, this.Length );
                    return;

                default:
                    stringBuilder.Append( (string) this.Array, this.StartIndex, this.Length );
                    return;
            }
        }

        public override string ToString()
        {
            switch ( this.Array )
            {
                // Returns null rather than an empty string, so callers can tell a null span from
                // an empty one.
                case null:
                    return null;

                case char[] array:
                    return new string( array, this.StartIndex, this.Length );

                default:
                    return ( (string) this.Array ).Substring( this.StartIndex, this.Length );
            }
        }
    }
}
