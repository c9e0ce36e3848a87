using System;

namespace PostSharp.Sdk.Buffers
{
    /// <summary>
    /// Contains extension methods that work on <see cref="NativeBuffer"/>.
    /// </summary>
    public static class NativeExtensions
    {
        /// <summary>
        /// The maximum value of the <see cref="GetCompressedUInt32(uint)"/> representation.
        /// </summary>
        public const uint MaxCompressedInteger = ( 1 << 29 ) - 1;

        /// <summary>
        /// Gets the compressed representation of an unsigned integer (according to the ECMA standard).
        /// </summary>
        /// <param name="value">Integer to be written.</param>
        /// <returns>An unsigned integer whose <b>size</b> can be determined by <see cref="GetCompressedUInt32Size"/>
        /// and whose <b>value</b> must be written in the native byte order.</returns>
        public static uint GetCompressedUInt32( uint value )
        {
            if ( value <= 0x7F )
            {
                return (byte) value;
            }

            if ( value <= 0x3FFF )
            {
                return ChangeEndiannessUInt16( (ushort) ( 0x8000 | value ) );
            }

            return ChangeEndiannessUInt32( 0xC0000000U | value );
        }

        /// <summary>
        /// Gets the compressed representation of an unsigned integer knowing its <paramref name="size"/>.
        /// </summary>
        /// <param name="value">Integer to be written.</param>
        /// <returns>An unsigned integer whose <paramref name="size"/> must be determined by calling <see cref="GetCompressedUInt32Size"/>
        /// with the same <paramref name="value"/> parameter, and whose <b>value</b> must be written in the native byte order.</returns>
        public static uint GetCompressedUInt32( uint value, int size)
        {
            switch (size)
            {
                case 1:
                    return (byte)value;
                case 2:
                    return ChangeEndiannessUInt16((ushort)(0x8000 | value));
                case 4:
                    return ChangeEndiannessUInt32(0xC0000000U | value);
                default:
                    throw new ArgumentOutOfRangeException("size");
            }
        }

        /// <summary>
        /// Gets the size of a compressed unsigned integer.
        /// </summary>
        /// <param name="value">Integer to be written.</param>
        /// <returns>The number of bytes to be written to get the compressed
        /// representation of this value.</returns>
        /// <seealso cref="GetCompressedUInt32(uint)"/>
        public static int GetCompressedUInt32Size( uint value )
        {
            if ( value <= 0x7F )
                return 1;
            else if ( value <= 0x3FFF )
                return 2;
            else
                return 4;
        }

        /// <summary>
        /// Sets a compressed integer at a given address.
        /// </summary>
        /// <param name="address">Address where the integer needs to be written.</param>
        /// <param name="value">Integer value.</param>
        /// <param name="size">The size of the integer (should be retrieved
        /// from <see cref="GetCompressedUInt32Size"/>). Pass 0 to use the size returned by
        /// the called to <see cref="GetCompressedUInt32Size"/>.</param>
        public static unsafe void SetCompressedUInt32( IntPtr address, uint value, int size )
        {
            if (size == 0)
            {
                size = GetCompressedUInt32Size(value);
            }

            switch (size)
            {
                case 1:
                    *( (byte*) (void*)address ) = (byte) GetCompressedUInt32( value, 1 );
                    break;
                case 2:
                    *( (ushort*) (void*)address ) = (ushort) GetCompressedUInt32( value, 2 );
                    break;
                case 4:
                    *((int*)(void*)address) = (int)GetCompressedUInt32(value, 4);
                    break;
                default:
                    throw new ArgumentOutOfRangeException("size");
            }
        }

        /// <summary>
        /// Reverses the bytes in a 32-bit integer.
        /// </summary>
        /// <param name="i">32-bit integer to be converted.</param>
        /// <returns>A 32-bit integer whose bytes are the reverse of <paramref name="i"/>.</returns>
        public static uint ChangeEndiannessUInt32( uint i )
        {
            return ( i & 0xFF000000U ) >> 24 |
                   ( i & 0x00FF0000U ) >> 8 |
                   ( i & 0x0000FF00U ) << 8 |
                   ( i & 0x000000FFU ) << 24;
        }

        /// <summary>
        /// Reverses the bytes in a 16-bit integer.
        /// </summary>
        /// <param name="i">16-bit integer to be converted.</param>
        /// <returns>A 16-bit integer whose bytes are the reverse of <paramref name="i"/>.</returns>
        public static ushort ChangeEndiannessUInt16( ushort i )
        {
            return (ushort) ( ( ( i & (ushort) 0xFF00 ) >> 8 ) | ( ( i & (ushort) 0x00FF ) << 8 ) );
        }

        internal static uint Align( uint value, uint alignment )
        {
            uint modulo = value % alignment;
            if ( modulo != 0 )
            {
                return value + ( alignment - modulo );
            }
            return value;
        }
    }
}
