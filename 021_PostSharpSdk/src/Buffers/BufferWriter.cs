using System;
using System.Text;

namespace PostSharp.Sdk.Buffers
{

    /// <summary>
    /// Writes a buffer segment. Buffers are typically build using sequential access,
    /// but do not require it.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <see cref="BufferWriter"/> is disposable, even if derived classes may choose to
    /// dispose or not another resource underlying this <see cref="BufferWriter"/>.
    /// </para>
    /// </remarks>
    /// <seealso cref="LinearBufferWriter"/>
    /// <seealso cref="BufferWriterSegmentContainer"/>
    /// <seealso cref="StreamBufferWriter"/>
    public abstract unsafe class BufferWriter
    {
        private byte* currentSegmentStart;
        private int currentSegmentOffset;
        private byte* currentSegmentEnd;
        private byte* cursor;

        /// <summary>
        /// Retrieves the offset of a specified pointer that is located outside the current segment.
        /// The current segment can be changed as the result of called the method.
        /// </summary>
        /// <param name="pointer">Pointer whose offset is requested.</param>
        /// <returns>Segment-local offset.</returns>
        protected abstract int PointerToOffsetImpl(void* pointer);

        /// <summary>
        /// Retrieves the pointer of a specified offset that is located outside the current segment.
        /// The current segment can be changed as the result of called the method.
        /// </summary>
        /// <param name="offset">Segment-local offset.</param>
        /// <returns>Pointer.</returns>
        protected abstract void* OffsetToPointerImpl(int offset);
        
        /// <summary>
        /// Ensures that at least a specified amount of bytes is available at the current position of
        /// the writer. This method can switch to another segment.
        /// </summary>
        /// <param name="bytes">Amount of bytes that shall be available at the current position.</param>
        /// <returns>Pointer to the first <paramref name="bytes"/> available memory.</returns>
        protected abstract byte* ReserveImpl(int bytes);

        /// <summary>
        /// Writes the current segment.
        /// </summary>
        /// <param name="stream">Stream into which the current segment should be written.</param>
        public abstract void WriteToStream(System.IO.Stream stream);

        /// <summary>
        /// Asserts that two offsets both belong to the current segment.
        /// </summary>
        /// <param name="a">Offset.</param>
        /// <param name="b">Offset.</param>
        [System.Diagnostics.Conditional("ASSERT")]
        public abstract void AssertOnSameSegment(void* a, void* b);

        /// <summary>
        /// Gets the current offset.
        /// </summary>
        public int Offset
        {
            get {return (int)(this.cursor - this.currentSegmentStart) + this.currentSegmentOffset;}
        }

        /// <summary>
        /// Gets the pointer at the current offset.
        /// </summary>
        protected byte* CurrentPosition
        {
            get {return this.cursor;}
            set {this.cursor = value;}
        }

        /// <summary>
        /// Returns the offset of a specified pointer.
        /// </summary>
        /// <param name="pointer">Pointer for which the offset is requested.</param>
        /// <returns>Offset.</returns>
        public int PointerToOffset(void* pointer)
        {
            if ( pointer > this.currentSegmentStart && pointer <= this.currentSegmentEnd )
                return (int)((byte*) pointer - this.currentSegmentStart) + this.currentSegmentOffset;

            return this.PointerToOffsetImpl(pointer);
        }

        /// <summary>
        /// Returns the pointer to a specified offset.
        /// </summary>
        /// <param name="offset">Offset.</param>
        /// <returns>Pointer.</returns>
        public void* OffsetToPointer(int offset)
        {
            if (offset <= this.currentSegmentOffset || offset > this.currentSegmentOffset + (this.currentSegmentEnd - this.currentSegmentStart))
                return this.OffsetToPointerImpl(offset);

            return (void*) (this.currentSegmentStart + (offset - this.currentSegmentOffset));
        }

        /// <summary>
        /// Sets the current segment (<see cref="CurrentSegmentStart"/> and <see cref="CurrentOffset"/>).
        /// </summary>
        /// <param name="offset">Segment offset.</param>
        /// <param name="origin">Pointer to the start of the segment.</param>
        /// <param name="size">Size of the <paramref name="origin"/> buffer.</param>
        protected void SetCurrentSegment( int offset, byte* origin, int size )
        {
            this.currentSegmentStart = origin;
            this.currentSegmentOffset = offset;
            this.currentSegmentEnd = (byte*)(void*) origin + size;
        }

        /// <summary>
        /// Ensures that a given amount of bytes will be available and accessible in the current
        /// segment at the current offset.
        /// </summary>
        /// <param name="bytes">Number of bytes.</param>
        public void Reserve( int bytes )
        {
            this.GetAddress(bytes);
        }


        /// <summary>
        /// Gets the address of a specified number of bytes at the current location. This method
        /// does not change the current position neither ismakes any guarantee about the number
        /// of available bytes. Do not use this value for long, use it instead to call <see cref="Move"/>.
        /// </summary>
        /// <param name="bytes">Number of bytes that are expected to be available at the current position.</param>
        /// <returns>Absolute address.</returns>
        public byte* GetAddress( int bytes )
        {
            if ( this.cursor + bytes < this.currentSegmentEnd )
            {
                return this.cursor;
            }
            else
            {
                return ReserveImpl(bytes);
            }
        }

        /// <summary>
        /// Determines whether a specified address is in the current segment.
        /// </summary>
        /// <param name="address">Pointer.</param>
        /// <returns><b>true</b> if <paramref name="address"/> points to a location in the current segment, otherwise <b>false</b>.</returns>
        public bool InCurrentSegment(byte* address)
        {
            return this.currentSegmentStart <= address && address < this.currentSegmentEnd;
        }

        /// <summary>
        /// Asserts that <c><see cref="CurrentPosition"/> + <paramref name="relativeOffset"/></c> is located in the
        /// current segment.
        /// </summary>
        /// <param name="relativeOffset">Number of bytes relatively to the current position.</param>
        [System.Diagnostics.Conditional("ASSERT")]
        public void AssertInCurrentSegment( int relativeOffset )
        {
            byte* address = cursor + relativeOffset;
            if(address < this.currentSegmentStart || address >= this.currentSegmentEnd)
                throw new AssertionFailedException();
        }

        private void FastReserve(int bytes)
        {
            if (this.cursor + bytes > this.currentSegmentEnd)
            {
                ReserveImpl(bytes);
            }
        }

        /// <summary>
        /// Advances the current position to the next 32-bit aligned position. Emits a gap of non-specified bytes to fill.
        /// </summary>
        public void Align()
        {
            this.Align(4);
        }

        /// <summary>
        /// Advances the current position to the next aligned position. Emits a gap of non-specified bytes to fill.
        /// </summary>
        /// <param name="alignment">Alignment at which the current position should be adjusted.</param>
        public void Align(uint alignment)
        {
            long mod = this.Offset % alignment;
            if (mod != 0)
            {
                this.Move((int)(alignment - mod));
            }
        }

        /// <summary>
        /// Advances the current position of a given number of bytes. Emits a gap of non-specified bytes to fill.
        /// </summary>
        /// <param name="bytes">Number of bytes.</param>
        /// <returns>Pointer toward the first skipped bytes.</returns>
        public byte* Move( int bytes )
        {
            this.FastReserve(bytes);

            byte* startAddress = this.cursor;
            this.cursor += bytes;
            return startAddress;
        }

        /// <summary>
        /// Encodes a null-terminated string.
        /// </summary>
        /// <param name="s">String.</param>
        public void WriteNullTerminatedString(string s)
        {
            this.WriteNullTerminatedString(s, UTF8Encoding.UTF8);
        }

        /// <summary>
        /// Encodes a null-terminated string.
        /// </summary>
        /// <param name="s">String.</param>
        /// <param name="encoding">Encoding.</param>
        public void WriteNullTerminatedString( string s, Encoding encoding )
        {
            this.WriteRawString(s, encoding);
            this.WriteByte(0);
        }

        /// <summary>
        /// Encodes a string at the current location. Does not encodes the length of the string.
        /// </summary>
        /// <param name="s">String.</param>
        /// <param name="encoding">Encoding.</param>
        /// <returns>Number of encoded bytes.</returns>
        public int WriteRawString(string s, Encoding encoding)
        {
            int length = s.Length;
            int byteCount = encoding.GetMaxByteCount(length);
            this.FastReserve(byteCount + 1);
            int actualByteCount;

            fixed (char* pChars = s)
            {
                actualByteCount = encoding.GetBytes(pChars, length, this.cursor, byteCount);
            }

            this.Move(actualByteCount);

            return actualByteCount;
        }

        /// <summary>
        /// Writes a string and prefix it with the number of bytes.
        /// </summary>
        /// <param name="value">String.</param>
        public void WritePrefixedString(string value)
        {
            this.WritePrefixedString(value, UTF8Encoding.UTF8);
        }

        /// <summary>
        /// Writes a string and prefix it with the number of bytes.
        /// </summary>
        /// <param name="value">String.</param>
        /// <param name="encoding">Encoding.</param>
        public void WritePrefixedString(string value, Encoding encoding)
        {
            if (value == null)
            {
                this.WriteByte(0xFF);
            }
            else
            {
                byte[] bytes = encoding.GetBytes(value);
                this.FastReserve(bytes.Length + 4);
                WriteCompressedInteger((uint)bytes.Length);
                this.WriteBytes(bytes);
            }
        }

        /// <summary>
        /// Writes a memory range.
        /// </summary>
        /// <param name="buffer">Range of memory.</param>
        public void WriteBytes(IBuffer buffer)
        {
            using ( NativeBufferHandle nativeBufferHandle = buffer.GetNativeBuffer() )
            {
                NativeBuffer nativeBuffer = nativeBufferHandle.NativeBuffer;
                this.WriteBytes((byte*) nativeBuffer.Address, nativeBuffer.Length);
            }
        }

        /// <summary>
        /// Writes a specified amount of bytes.
        /// </summary>
        /// <param name="bytes">Memory pointer.</param>
        /// <param name="count">Number of bytes.</param>
        public void WriteBytes( byte* bytes, int count )
        {
            this.FastReserve(count);

            BufferUtilities.CopyMemory(bytes, this.cursor, count);
            this.cursor += count;
        }

        /// <summary>
        /// Writes an array of bytes.
        /// </summary>
        /// <param name="bytes">Array of bytes.</param>
        public void WriteBytes(byte[] bytes)
        {
            fixed ( byte* pBytes = bytes )
            {
                this.WriteBytes(pBytes, bytes.Length);
            }
        }

        /// <summary>
        /// Writes a 8-bit unsigned integer.
        /// </summary>
        /// <param name="value">Integer value.</param>
        public void WriteByte(byte value)
        {
            this.FastReserve(1);
            *this.cursor = value;
            this.cursor += 1;
        }


        /// <summary>
        /// Writes a 16-bit signed integer.
        /// </summary>
        /// <param name="value">Integer value.</param>
        public void WriteInt16(short value)
        {
            this.FastReserve(2);
            *(short*)this.cursor = value;
            this.cursor += 2;
        }
        /// <summary>
        /// Writes a 32-bit signed integer.
        /// </summary>
        /// <param name="value">Integer value.</param>
        public void WriteInt32(int value)
        {
            this.FastReserve(4);
            *(int*)this.cursor = value;
            this.cursor += 4;
        }

        /// <summary>
        /// Writes a 64-bit signed integer.
        /// </summary>
        /// <param name="value">Integer value.</param>
        public void WriteInt64(long value)
        {
            this.FastReserve(8);
            *(long*)this.cursor = value;
            this.cursor += 8;
        }

        /// <summary>
        /// Writes a 16-bit unsigned integer.
        /// </summary>
        /// <param name="value">Integer value.</param>
        public void WriteUInt16(ushort value)
        {
            this.FastReserve(2);
            *(ushort*)this.cursor = value;
            this.cursor += 2;
        }

        /// <summary>
        /// Writes a 32-bit unsigned integer.
        /// </summary>
        /// <param name="value">Integer value.</param>
        public void WriteUInt32(uint value)
        {
            this.FastReserve(4);
            *(uint*)this.cursor = value;
            this.cursor += 4;
        }

        /// <summary>
        /// Writes a 64-bit unsigned integer.
        /// </summary>
        /// <param name="value">Integer value.</param>
        public void WriteUInt64(ulong value)
        {
            this.FastReserve(8);
            *(ulong*)this.cursor = value;
            this.cursor += 8;
        }

        public void Write7BitEncodedInteger( int value )
        {
            uint num = (uint) value;
            while (num >= 128)
            {
                this.WriteByte((byte)(num | 0x80));
                num = num >> 7;
            }
            this.WriteByte((byte)num);
        }

        public void WriteCompressedInteger( int value )
        {
            this.WriteCompressedInteger((uint)value);
        }

        public void WriteCompressedInteger(uint value)
        {
            if (value <= 0x7Fu)
            {
                WriteByte((byte)value);
                return;
            }
            if (value <= 0x3FFFu)
            {
                this.WriteUInt16((ushort)value.GetCompressedInteger());
                return;
            }
            this.WriteUInt32(value.GetCompressedInteger());
        }

        /// <summary>
        /// Writes a double-precision floating point number.
        /// </summary>
        /// <param name="value">Value.</param>
        public void WriteDouble(double value)
        {
            this.FastReserve(8);
            *(double*)this.cursor = value;
            this.cursor += 8;
        }

        /// <summary>
        /// Writes a characted.
        /// </summary>
        /// <param name="value">Character.</param>
        public void WriteChar(char value)
        {
            this.FastReserve(2);
            *(char*)this.cursor = value;
            this.cursor += 2;
        }

        /// <summary>
        /// Writes an 8-bit signed integer.
        /// </summary>
        /// <param name="value">Value.</param>
        public void WriteSByte(sbyte value)
        {
            this.FastReserve(1);
            *(sbyte*)this.cursor = value;
            this.cursor += 1;
        }

        /// <summary>
        /// Writes a single-precision floating point number.
        /// </summary>
        /// <param name="value">Value.</param>
        public void WriteSingle(float value)
        {
            this.FastReserve(4);
            *(float*)this.cursor = value;
            this.cursor += 4;
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"/> that represents this instance.
        /// </returns>
        public override string ToString()
        {
		    return String.Format("{{{0} Offset={1}}}", GetType( ).Name, Offset);
        }

    }
}
