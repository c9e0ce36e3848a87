/*
 * Reads primitive values, GUIDs and UTF-16 strings in sequence from unmanaged memory through a raw
 * pointer cursor. The reader is a struct holding three pointers: start and end fix the buffer, and
 * cursor moves forward by the size of each value read. Offset and Move reposition the cursor,
 * Align rounds it up, and the NextIndexOf methods search ahead without moving it. Values are read
 * in the machine's byte order. Because it is a struct, a copy carries its own cursor and advances
 * independently of the original.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics;

namespace PostSharp.Sdk.Buffers
{
    internal unsafe struct BufferReader
    {
        /// <summary>
        /// Current read position. Each Read method advances it by the size of the value it returns,
        /// and Offset is its distance from start.
        /// </summary>
        private byte* cursor;
        private readonly byte* start;
        private readonly byte* end;

        public BufferReader( NativeBuffer nativeBuffer )
            : this( nativeBuffer.Address, nativeBuffer.Length )
        {
        }

        /// <summary>
        /// size is a byte count. end is set to buffer + size and is used only by Size, which also
        /// sets the remaining length for the searches.
        /// </summary>
        public BufferReader( byte* buffer, int size )
        {
            this.cursor = buffer;
            this.start = buffer;
            this.end = buffer + size;
        }

        /// <summary>
        /// True when the reader was built over a null address, which is also the case for a
        /// default-initialized struct.
        /// </summary>
        public bool IsNull
        {
            get
            {
                return this.start == null;
            }
        }

        /// <summary>
        /// Allocates Size bytes and fills them from start, so the result does not depend on where
        /// the cursor is.
        /// </summary>
        public byte[] ToByteArray()
        {
            byte[] bytes = new byte[this.Size];
            BufferUtilities.CopyMemory( start, bytes );
            return bytes;
        }


        [Conditional("ASSERT")]
        private void CheckOffset( uint increment )
        {
        }

        public long Offset
        {
            get
            {
                return this.cursor - this.start;
            }

            // Places the cursor at start plus value, so Offset = 8 moves it to the ninth byte of
            // the buffer.
            set
            {
                this.CheckOffset( 0 );
                this.cursor = this.start + value;
            }
        }

        /// <summary>
        /// Moves relative to the current cursor rather than to start; a negative value moves
        /// backward.
        /// </summary>
        public void Move( long offset )
        {
            this.cursor += offset;
        }

        public long Size
        {
            get
            {
                return this.end - this.start;
            }
        }

        /// <summary>
        /// Absolute address of the cursor, unlike Offset, which is relative to start.
        /// </summary>
        public IntPtr CurrentPosition
        {
            get
            {
                return (IntPtr)cursor;
            }
        }

        public int ReadInt32()
        {
            this.CheckOffset( 4 );
            int value = *(int*) this.cursor;
            this.cursor += 4;
            return value;
        }

        public long ReadInt64()
        {
            this.CheckOffset( 8 );
            long value = *(long*) this.cursor;
            this.cursor += 8;
            return value;
        }

        public short ReadInt16()
        {
            this.CheckOffset( 2 );
            short value = *(short*) this.cursor;
            this.cursor += 2;
            return value;
        }

        public uint ReadUInt32()
        {
            this.CheckOffset( 4 );
            uint value = *(uint*) this.cursor;
            this.cursor += 4;
            return value;
        }

        public ulong ReadUInt64()
        {
            this.CheckOffset( 8 );
            ulong value = (ulong) *(long*) this.cursor;
            this.cursor += 8;
            return value;
        }

        public ushort ReadUInt16()
        {
            this.CheckOffset( 2 );
            ushort value = *(ushort*) this.cursor;
            this.cursor += 2;
            return value;
        }


        public byte ReadByte()
        {
            this.CheckOffset( 1 );
            byte value = *(byte*) this.cursor;
            this.cursor += 1;
            return value;
        }


        public sbyte ReadSByte()
        {
            this.CheckOffset( 1 );
            sbyte value = *(sbyte*) this.cursor;
            this.cursor += 1;
            return value;
        }


        public float ReadSingle()
        {
            this.CheckOffset( 4 );
            float value = *(float*) this.cursor;
            this.cursor += 4;
            return value;
        }


        public double ReadDouble()
        {
            this.CheckOffset( 8 );
            double value = *(double*) this.cursor;
            this.cursor += 8;
            return value;
        }


        public char ReadChar()
        {
            this.CheckOffset( 2 );
            // Reads one UTF-16 code unit, so a surrogate pair takes two calls.
            char value = (char) *(ushort*) this.cursor;
            this.cursor += 2;
            return value;
        }

        /// <summary>
        /// Returns an index relative to the cursor, not to start, and leaves the cursor in place,
        /// or -1 when the byte is absent. With Size 10 and Offset 4, the six bytes cursor[0]
        /// through cursor[5] are searched.
        /// </summary>
        public long NextIndexOfByte( byte value )
        {
            long length = this.Size - this.Offset;
            for ( long i = 0; i < length; i++ )
            {
                if ( this.cursor[i] == value )
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Checks two-byte values at even distances from the cursor and returns the byte distance
        /// of the first match, for example 4 for a match at cursor + 4, or -1 if none matches.
        /// </summary>
        public long NextIndexOfInt16( short value )
        {
            long length = this.Size - this.Offset;
            for ( int i = 0; i < length; i+=2 )
            {
                if ( *((short*)(this.cursor + i)) == value )
                    return i;
            }

            return -1;
        }


        /// <summary>
        /// The fixed block pins the out parameter, which may live inside a heap object, while
        /// sizeof(Guid) = 16 bytes are copied into it. The cursor then moves 16 bytes.
        /// </summary>
        public void ReadGuid( out Guid guid )
        {
            fixed ( Guid* guidPtr = &guid )
            {
                BufferUtilities.CopyMemory( this.cursor, (byte*)guidPtr, sizeof(Guid) );
            }
            this.cursor += sizeof(Guid);
        }

        /// <summary>
        /// length counts characters, so length * 2 bytes are copied straight into the new string's
        /// character buffer and the cursor advances by that amount.
        /// </summary>
        public string ReadStringUtf16( int length )
        {
            var value = new string( '\0', length );
            fixed(char* pValue = value)
            {
                this.ReadBytes( (byte*)pValue, length * 2 );
            }

            return value;
        }

        /// <summary>
        /// Rounds the offset up to the next multiple of alignment. At offset 6 with alignment 4,
        /// mod is 2, so the cursor moves 2 bytes to offset 8. An offset that is already aligned
        /// stays put, and an alignment of 0 throws DivideByZeroException from the remainder.
        /// </summary>
        public void Align( int alignment )
        {
            long mod = this.Offset % alignment;

            if ( mod != 0 )
            {
                int diff = (int)((long)alignment - mod);

                this.cursor += diff;
            }
        }

        /// <summary>
        /// Copies count bytes from the cursor to target, then advances the cursor by count.
        /// ReadStringUtf16 relies on this copy.
        /// </summary>
        public void ReadBytes( byte* target, int count )
        {
            BufferUtilities.CopyMemory( this.cursor, target, count );
            this.cursor += count;
        }
    }
}
