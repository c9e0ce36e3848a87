/*
 * Reads primitive values and strings in order from unmanaged memory, using a cursor that moves
 * from a fixed start pointer toward a fixed end pointer. Each Read method reads at the cursor at
 * its type's width and then advances the cursor by that width. Values therefore come out in the
 * machine's native byte order, and calls must follow the order in which the data was laid out.
 * Reads do not check the cursor against the end, so callers use IsAtEnd, Size and Offset to stay
 * inside the buffer.
 */
using System;
using System.Diagnostics;
using System.Text;

namespace PostSharp.Sdk.Buffers
{
    /// <summary>
    /// Because this is a struct, a copy carries its own cursor, and reading through a copy does not
    /// advance the original.
    /// </summary>
    internal struct BufferReader
    {
        public BufferReader(NativeBuffer nativeBuffer)
            : this(nativeBuffer.Address, nativeBuffer.Length)
        {

        }

        public unsafe BufferReader(IntPtr buffer, int size)
            : this( (byte*) buffer.ToPointer(), size )
        {
        }

        /// <summary>
        /// The end pointer is fixed here as buffer plus size, and start never moves, so Offset and
        /// Size can always be computed from them.
        /// </summary>
        public unsafe BufferReader( byte* buffer, int size )
        {
            this.cursor = buffer;
            this.start = buffer;
            this.end = buffer + size;
        }

        public unsafe bool IsNull { get { return this.start == null; } }

        /// <summary>
        /// Copies the whole range from start to end, no matter how far the cursor has moved.
        /// </summary>
        public unsafe byte[] ToByteArray()
        {
            byte[] array = new byte[this.Size];

            BufferUtilities.CopyMemory(this.start, array);
            return array;
        }

        [Conditional("ASSERT")]
        public void AssertHasMoreBytes( uint increment )
        {

        }

        /// <summary>
        /// Setting Offset moves the cursor relative to start, so callers can seek backward or
        /// forward; the value is not checked against Size.
        /// </summary>
        public unsafe long Offset { get { return this.cursor - this.start; } set { this.cursor = this.start + value; } }

        public unsafe long Size { get { return this.end - this.start; } }

        public unsafe IntPtr CurrentPosition
        {
            get { return (IntPtr)this.cursor; }
        }

        public unsafe bool IsAtEnd
        {
            get { return this.cursor >= this.end; }
        }

        public unsafe int ReadInt32()
        {
            int data = *(int*) this.cursor;
            this.cursor += 4;
            return data;
        }

        public unsafe long ReadInt64()
        {
            long data = *(long*) this.cursor;
            this.cursor += 8;
            return data;
        }

        public unsafe short ReadInt16()
        {
            short data = *(short*) this.cursor;
            this.cursor += 2;
            return data;
        }

        public unsafe uint ReadUInt32()
        {
            uint data = *(uint*) this.cursor;
            this.cursor += 4;
            return data;
        }

        /// <summary>
        /// Reads the eight bytes as a signed long and keeps the same bit pattern as an unsigned
        /// value.
        /// </summary>
        public unsafe ulong ReadUInt64()
        {
            long data = *(long*) this.cursor;
            this.cursor += 8;
            return (ulong)data;
        }

        public unsafe ushort ReadUInt16()
        {
            ushort data = *(ushort*) this.cursor;
            this.cursor += 2;
            return data;
        }

        public unsafe byte ReadByte()
        {
            byte data = *(byte*) this.cursor;
            this.cursor += 1;
            return data;
        }

        public unsafe sbyte ReadSByte()
        {
            sbyte data = *(sbyte*) this.cursor;
            this.cursor += 1;
            return data;
        }

        public unsafe float ReadSingle()
        {
            float data = *(float*) this.cursor;
            this.cursor += 4;
            return data;
        }

        public unsafe double ReadDouble()
        {
            double data = *(double*) this.cursor;
            this.cursor += 8;
            return data;
        }

        /// <summary>
        /// Reads one raw UTF-16 code unit of two bytes and does no decoding.
        /// </summary>
        public unsafe char ReadChar()
        {
            ushort data = *(ushort*) this.cursor;
            this.cursor += 2;
            return (char) data;
        }

        /// <summary>
        /// Decodes one UTF-8 sequence of one to four bytes and returns '\0' for a zero byte, which
        /// is where the string readers stop. Each continuation byte must match 10xxxxxx. A decoded
        /// value outside its length's range, such as an overlong form or a surrogate in the
        /// three-byte case, falls through to the final throw. For example, C3 A9 gives ((0xC3 &amp;
        /// 31) &lt;&lt; 6) | (0xA9 &amp; 63) = 192 | 41 = 0xE9.
        /// </summary>
        public char ReadCharUtf8()
        {
            byte b1 = this.ReadByte();

            if (b1 == 0)
                return '\0';

            if ((b1 & 128) == 0)
            {
                // 7 bits - one byte: 0xxxxxxx
                return (char)b1;
            }


            if ((b1 & 224) == 192)
            {
                // 11 bits - two bytes : 110xxxxx 10xxxxxx
                byte b2 = this.ReadByte();

                if ((b2 & 192) != 128) throw new AssertionFailedException();

                int result = (((int)b1 & 31) << 6) | ((int)b2 & 63);
                if (result >= 128 && result < 2048)
                    return (char)result;
            }
            else if ((b1 & 240) == 224)
            {
                // 16-bit - three bytes : 1110xxxx 10xxxxxx 10xxxxxx
                byte b2 = this.ReadByte();
                byte b3 = this.ReadByte();

                if ((b2 & 192) != 128 || (b3 & 192) != 128) throw new AssertionFailedException();

                int result = ((int)(b1 & 15) << 12) | (((int)b2 & 63) << 6) | ((int)b3 & 63);

                if (result >= 2048 && (result < 0xd800 || result > 0xdfff))
                    return (char)result;

            }
            else if ((b1 & 248) == 240)
            {
                // 21-bit - four bytes
                byte b2 = this.ReadByte();
                byte b3 = this.ReadByte();
                byte b4 = this.ReadByte();

                if ((b2 & 192) != 128 || (b3 & 192) != 128 || (b4 & 192) != 128) throw new AssertionFailedException();

                int result = ((b1 & 7) << 18) | (((int)b2 & 63) << 12) | (((int)b3 & 63) << 6) | ((int)b4 & 63);

                if (result >= 0x10000 && result <= 0x10ffff)
                    return (char)result;
            }

            throw new AssertionFailedException();
        }

        /// <summary>
        /// This one static builder serves every reader, so each string reader clears it first and
        /// turns it into a string before returning.
        /// </summary>
        private static readonly StringBuilder stringBuilder = new StringBuilder();

        public string ReadStringUtf8()
        {
            stringBuilder.Clear();

            char readChar;
            while ((readChar = this.ReadCharUtf8()) != '\0')
            {
                stringBuilder.Append(readChar);
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Reads exactly length bytes, with no terminator. A fast path widens each byte straight
        /// into a new string while every byte is 128 or below. At the first higher byte it drops
        /// that work and decodes the full length again with Encoding.UTF8. The cursor advances by
        /// length in both paths, and lengths above 0x2000000 are rejected before anything is read.
        /// </summary>
        public unsafe string ReadStringUtf8(int length)
        {
            if (length > 0x2000000)
                throw new ArgumentOutOfRangeException("length");

            string result = new string('\0', length);
            fixed (char* pResult = result)
            {
                char* pWrite = pResult;
                // A separate read pointer lets the fast path give up without having moved the
                // cursor.
                byte* pRead = this.cursor;
                bool isSimple = true;

                for (int i = 0; i < length; i++)
                {
                    byte b = *pRead;
                    if (b > 128)
                    {
                        isSimple = false;
                        break;
                    }

                    *pWrite = (char)b;
                    pWrite++;
                    pRead++;

                }

                if (isSimple)
                {
                    this.cursor += length;
                    return result;
                }
            }

            result = new string((sbyte*)this.cursor, 0, length, Encoding.UTF8);
            this.cursor += length;
            return result;
        }

        /// <summary>
        /// Scans forward in two-byte steps from the cursor without moving it. It returns the byte
        /// distance to the first matching short, or -1 if none matches; a match in the third short
        /// returns 4.
        /// </summary>
        public unsafe long NextIndexOfInt16(short value)
        {
            long byteSize = this.Size - this.Offset;

            for (int i = 0; i < byteSize; i += 2)
            {
                if (*(short*)(this.cursor + i) == value) return i;
            }

            return -1;
        }

        /// <summary>
        /// Length counts characters, so 2 * length bytes are copied straight into the new string's
        /// storage with no byte-order conversion.
        /// </summary>
        public unsafe string ReadStringUtf16( int length )
        {
            string result = new string('\0', length);
            fixed (char* pString = result)
            {
                this.ReadBytes((byte*)pString, length * 2);
                return result;
            }
        }


        public string ReadStringUtf16NullTerminated()
        {
            stringBuilder.Clear();

            char readChar;
            while ((readChar = this.ReadChar()) != '\0')
            {
                stringBuilder.Append(readChar);
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Alignment is measured from start, not from the absolute address. At Offset 13 with
        /// alignment 4, the misalignment is 1, so 3 bytes are skipped and Offset becomes 16.
        /// </summary>
        public unsafe void Align(int alignment)
        {
            long misalignment = this.Offset % alignment;

            if (misalignment != 0)
            {
                int bytesToSkip = (int) (alignment - misalignment);
                this.cursor += bytesToSkip;
            }
        }

        /// <summary>
        /// Target must have room for count bytes, and the cursor moves past them afterward.
        /// </summary>
        public unsafe void ReadBytes(byte* target, int count)
        {
            BufferUtilities.CopyMemory(this.cursor, target, count);
            this.cursor += count;
        }

        private unsafe byte* cursor;
        private readonly unsafe byte* start;
        private readonly unsafe byte* end;
    }
}
