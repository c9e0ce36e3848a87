/*
 * Helpers for the compressed unsigned integer encoding used in ECMA-335 metadata, byte-order
 * swaps, pointer offsets and rounding up to an alignment; BufferWriter uses the encoder for its
 * length prefixes.
 */
using System;

namespace PostSharp.Sdk.Buffers
{
    internal static class NativeExtensions
    {
        /// <summary>
        /// Largest value the 29 value bits of the four-byte form can carry.
        /// </summary>
        public const uint MaxCompressedInteger = 0x1fffffff; // 2^29-1

        /// <summary>
        /// Values up to 0x7F take one byte, up to 0x3FFF two bytes with top bits 10, others four
        /// bytes with top bits 110. The 2- and 4-byte forms are byte-swapped so a store on a
        /// little-endian machine writes the most significant byte first: 0x1234 becomes 0x9234,
        /// swapped to 0x3492, stored as bytes 92 34.
        /// </summary>
        public static uint GetCompressedUInt32( uint value )
        {
            if ( value <= 0x7F )
            {
                return (byte) value;
            }
            else if ( value <= 0x3fff )
            {
                return ChangeEndiannessUInt16( (ushort) ( 0x8000 | value ) );
            }
            else
            {
                unchecked
                {
                    return ChangeEndiannessUInt32( (uint) ( 0xc0000000 | value ) );
                }
            }
        }

        /// <summary>
        /// Forces the given width even when a smaller form would fit, so a value can fill a slot
        /// whose size was fixed beforehand.
        /// </summary>
        public static uint GetCompressedUInt32( uint value, int size )
        {
            switch ( size )
            {
                case 1:
                    return (byte) value;

                case 2:
                    return ChangeEndiannessUInt16( (ushort) ( 0x8000 | value ) );

                case 4:
                    unchecked
                    {
                        return ChangeEndiannessUInt32( (uint) ( 0xc0000000 | value ) );
                    }

                default:
                    throw new ArgumentOutOfRangeException( nameof(size) );
            }
        }

        public static int GetCompressedUInt32Size( uint value )
        {
            if ( value <= 0x7F )
            {
                return 1;
            }
            else if ( value <= 0x3fff )
            {
                return 2;
            }
            else
            {
                return 4;
            }
        }

        public static unsafe void SetCompressedUInt32( IntPtr address, uint value, int size )
        {
            // A size of 0 picks the smallest width via GetCompressedUInt32Size.
            if ( size == 0 )
            {
                size = GetCompressedUInt32Size( value );
            }

            switch ( size )
            {
                case 1:
                    *(byte*) address = (byte) GetCompressedUInt32( value, 1 );
                    break;

                case 2:
                    *(ushort*) address = (ushort) GetCompressedUInt32( value, 2 );
                    break;

                case 4:
                    *(int*) address = (int) GetCompressedUInt32( value, 4 );
                    break;

                default:
                    throw new ArgumentOutOfRangeException( nameof(size) );
            }
        }

        public static unsafe IntPtr AddBytes( this IntPtr pointer, long bytes )
        {
            return (IntPtr) ( (byte*) pointer + bytes );
        }

        public static unsafe IntPtr AddBytes( void* pointer, long bytes )
        {
            return (IntPtr) ( (byte*) pointer + bytes );
        }

        public static uint ChangeEndiannessUInt32( uint i )
        {
            // Reverses byte order, e.g. 0x11223344 becomes 0x44332211.
            return ( ( i & 0xFF000000 ) >> 24 ) |
                   ( ( i & 0x00FF0000 ) >> 8 ) |
                   ( ( i & 0x0000FF00 ) << 8 ) |
                   ( ( i & 0x000000FF ) << 24 );
        }

        public static ushort ChangeEndiannessUInt16( ushort i )
        {
            return (ushort) ( ( ( i & 0xFF00 ) >> 8 ) | ( ( i & 0xFF ) << 8 ) );
        }

        internal static uint Align( uint value, uint alignment )
        {
            // Rounds up to the next multiple: value 10 with alignment 4 leaves mod 2 and returns
            // 12; alignment must be nonzero or the modulo throws.
            uint mod = value % alignment;

            if ( mod != 0 )
            {
                return value + ( alignment - mod );
            }
            else
            {
                return value;
            }
        }
    }
}
