using System;
using System.Diagnostics;
using System.Text;

namespace PostSharp.Sdk.Buffers
{
    public abstract class BufferWriter
    {
        private unsafe byte* currentSegmentStart;
        private int currentSegmentOffset;
        private unsafe byte* currentSegmentEnd;
        private unsafe byte* cursor;

        protected abstract unsafe int PointerToOffsetImpl( void* pointer );
        protected abstract unsafe void* OffsetToPointerImpl( int offset );
        protected abstract unsafe byte* ReserveImpl( int bytes );

        [Conditional("ASSERT")]
        public abstract unsafe void AssertOnSameSegment( void* a, void* b );

        [Conditional("ASSERT")]
        protected void Freeze()
        {
        }

        /// <summary>
        /// Gets the current buffer offset.
        /// </summary>
        /// <value>
        /// The current buffer offset.
        /// </value>
        public unsafe int Offset
        {
            get { return (int) ( this.cursor - this.currentSegmentStart ) + this.currentSegmentOffset; }
        }

        protected unsafe byte* CurrentPosition
        {
            get { return this.cursor; }
            set { this.cursor = value; }
        }

        #region Address management


        public unsafe void* OffsetToPointer( int offset )
        {
            if ( offset <= this.currentSegmentOffset ||
                 offset > this.currentSegmentOffset + ( this.currentSegmentEnd - this.currentSegmentStart ) )
                return this.OffsetToPointerImpl( offset );

            return this.currentSegmentStart + ( offset - this.currentSegmentOffset );
        }

        protected unsafe void SetCurrentSegment( int offset, byte* origin, int size )
        {
            this.currentSegmentStart = origin;
            this.currentSegmentOffset = offset;
            this.currentSegmentEnd = origin + size;
        }
        #endregion




        #region Space management

        /// <summary>
        /// Reserves a contiguous range of bytes, switching to another segment if necessary.
        /// </summary>
        /// <param name="bytes">Number of bytes to reserve.</param>
        public unsafe void Reserve( int bytes )
        {
            this.GetAddress( bytes );
        }


        public unsafe byte* GetAddress( int bytes )
        {
            if ( this.cursor + bytes < this.currentSegmentEnd )
                return this.cursor;
            else
                return this.ReserveImpl( bytes );
        }

        public unsafe bool InCurrentSegment( byte* address )
        {
            return this.currentSegmentStart <= address && address < this.currentSegmentEnd;
        }

        [Conditional("ASSERT")]
        public unsafe void AssertInCurrentSegment( int relativeOffset )
        {
            byte* address = this.cursor + relativeOffset;

            if ( address < this.currentSegmentStart || address >= this.currentSegmentEnd )
                throw new AssertionFailedException();
        }

        [Conditional("ASSERT")]
        private void CheckNotFrozen()
        {
        }

        /// <summary>
        /// Reserves a contiguous range of bytes, switching to another segment if necessary.
        /// </summary>
        /// <param name="bytes">Number of bytes to reserve.</param>
        private unsafe void FastReserve( int bytes )
        {
            if ( this.cursor + bytes > this.currentSegmentEnd )
            {
                this.ReserveImpl( bytes );
            }
        }

        #endregion


        #region Alignment Management

        [Conditional("ASSERT")]
        public void AssertAligned( uint alignment = 4 )
        {
            if ( this.Offset % alignment != 0 )
                throw new AssertionFailedException( "Not aligned." );
        }

        /// <summary>
        /// Aligns the current offset.
        /// </summary>
        /// <param name="alignment">Alignment in bytes.</param>
        public unsafe void Align( uint alignment = 4 )
        {
            long mod = this.Offset % alignment;
            if ( mod != 0 )
                this.Move( (int) ( alignment - mod ) );
        }


        /// <summary>
        /// Reserves a specified range of bytes.
        /// </summary>
        /// <param name="bytes">Number of bytes to be allocated.</param>
        /// <returns>Address of the newly reserved range of bytes.</returns>
        public unsafe byte* Move( int bytes )
        {
            this.FastReserve( bytes );
            byte* currentPosition = this.cursor;
            this.cursor += bytes;
            return currentPosition;
        }

        #endregion



        #region stringScalars

        /// <summary>
        /// Writes a native string.
        /// </summary>
        /// <param name="str">String to be written. No ending '0' character is added by this method.</param>
        public unsafe void WriteStringUtf16( string str )
        {
            fixed ( char* bytes = str )
                this.WriteBytes( (byte*) bytes, str.Length * 2 );
        }

        
        public void WriteNullTerminatedStringUtf8( string s )
        {
            this.WriteNullTerminatedStringUtf8( s, Encoding.UTF8 );
        }
        
        public void WriteNullTerminatedStringUtf8( string s, Encoding encoding )
        {
            WriteString( s, encoding );
            this.WriteByte( 0 );
        }

        /// <summary>
        /// Writes a string in a type-safe manner.
        /// </summary>
        /// <param name="s">String to be written. No ending '0' character is added by this method.</param>
        /// <param name="encoding">String encoding.</param>
        /// <returns>Number of bytes written.</returns>
        public int WriteString( string s, Encoding encoding )
        {
            return this.WriteString( s, encoding, charCount: s.Length );
        }

        /// <summary>
        /// Writes a string in a type-safe manner.
        /// </summary>
        /// <param name="s">String to be written. No ending '0' character is added by this method.</param>
        /// <param name="charCount">Number of characters to write.</param>
        /// <param name="encoding">String encoding.</param>
        /// <returns>Number of bytes written.</returns>
        public unsafe int WriteString( string s, Encoding encoding, int charCount )
        {
            int maxByteCount = encoding.GetMaxByteCount( charCount );
            this.FastReserve( maxByteCount + 1 );
            int byteCount;
            fixed ( char* pChar = s )
            {
                byteCount = encoding.GetBytes( pChar, charCount, this.cursor, maxByteCount );
            }

            this.Move( byteCount);
            return byteCount;
        }

        /// <summary>
        /// Writes a number of bytes equal to to length of string in <paramref name="encoding"/>
        /// followed by the string.
        /// </summary>
        /// <param name="value">String value.</param>
        public void WritePrefixedString( string value )
        {
            this.WritePrefixedString( value, Encoding.UTF8 );
        }

        /// <summary>
        /// Writes a number of bytes equal to to length of string in <paramref name="encoding"/>
        /// followed by the string.
        /// </summary>
        /// <param name="value">String value.</param>
        /// <param name="encoding">String encoding.</param>
        public void WritePrefixedString( string value, Encoding encoding )
        {
            if ( value == null )
            {
                this.WriteByte( 0xFF );
                return;
            }

            byte[] bytes = encoding.GetBytes( value );
            this.FastReserve( bytes.Length + 4 );
            this.WriteCompressedUInt32( (uint) bytes.Length );
            this.WriteBytes( bytes );
        }

        #endregion

        #region miscellaneous


        /// <summary>
        /// Writes a whole buffer.
        /// </summary>
        /// <param name="buffer">Buffer to be written.</param>
        public unsafe void WriteBytes( IBuffer buffer )
        {
            using ( NativeBufferHandle nativeBuffer = buffer.GetNativeBuffer() )
            {
                this.WriteBytes( (byte*)nativeBuffer.NativeBuffer.Address, nativeBuffer.NativeBuffer.Length);
            }
        }

        
        public unsafe void WriteBytes(byte* bytes, int count)
        {
            this.FastReserve( count );

            BufferUtilities.CopyMemory( bytes, this.cursor, count );
            this.cursor += count;
        }

        /// <summary>
        /// Writes a whole byte array.
        /// </summary>
        /// <param name="bytes">Buffer to be written.</param>
        public unsafe void WriteBytes(byte[] bytes)
        {
            fixed ( byte* pBytes = bytes )
            {
                this.WriteBytes( pBytes, bytes.Length );
            }
        }

        /// <summary>
        /// Writes a whole byte array.
        /// </summary>
        /// <param name="bytes">Buffer to be written.</param>
        /// <param name="offset">Offset of the first byte to write.</param>
        /// <param name="count">Number of bytes to write.</param>
        public unsafe void WriteBytes( byte[] bytes, int offset, int count )
        {
            fixed ( byte* pBytes = bytes )
            {
                this.WriteBytes( pBytes + offset, count );
            }
        }

        public void WriteBytes( byte value, int count )
        {
            this.FastReserve( count );

            for ( int i = 0; i < count; i++ )
            {
                this.WriteByte( value );
            }
        }
        #endregion

        #region byte, bool

        /// <summary>
        /// Writes a byte in a type-safe manner.
        /// </summary>
        /// <param name="value">Value to be written.</param>
        public unsafe void WriteByte( byte value )
        {
            this.FastReserve( 1 );
            *this.cursor = value;
            this.cursor++;
        }

        #endregion

        #region int16 uint16

        /// <summary>
        /// Writes a short in a type-safe manner.
        /// </summary>
        /// <param name="value">Value to be written.</param>
        public unsafe void WriteInt16( short value )
        {
            this.FastReserve( 2 );
            short* pValue = (short*)this.cursor;
            *pValue = value;
            this.cursor+= 2;
        }

        /// <summary>
        /// Writes a short in a type-safe manner.
        /// </summary>
        /// <param name="value">Value to be written.</param>
        public unsafe void WriteUInt16( ushort value )
        {
            this.FastReserve( 2 );
            ushort* pValue = (ushort*)this.cursor;
            *pValue = value;
            this.cursor += 2;
        }
        #endregion

        #region int32 uint32

        /// <summary>
        /// Writes an int in a type-safe manner.
        /// </summary>
        /// <param name="value">Value to be written.</param>
        public unsafe void WriteInt32( int value )
        {
            this.FastReserve( 4 );
            int* pValue = (int*)this.cursor;
            *pValue = value;
            this.cursor += 4;
        }

        /// <summary>
        /// Writes an int in a type-safe manner.
        /// </summary>
        /// <param name="value">Value to be written.</param>
        public unsafe void WriteUInt32( uint value )
        {
            this.FastReserve( 4 );
            uint* pValue = (uint*)this.cursor;
            *pValue = value;
            this.cursor += 4;
        }

        #endregion

        #region int64 uint64
        /// <summary>
        /// Writes a long in a type-safe manner.
        /// </summary>
        /// <param name="value">Value to be written.</param>
        public unsafe void WriteInt64( long value )
        {
            this.FastReserve( 8 );
            long* pValue = (long*)this.cursor;
            *pValue = value;
            this.cursor += 8;
        }

        /// <summary>
        /// Writes a long in a type-safe manner.
        /// </summary>
        /// <param name="value">Value to be written.</param>
        public unsafe void WriteUInt64( ulong value )
        {
            this.FastReserve( 8 );
            ulong* pValue = (ulong*)this.cursor;
            *pValue = value;
            this.cursor += 8;
        }
        #endregion

        public void Write7BitEncodedInteger( int value )
        {
            uint num = (uint) value;
            while ( num >= 0x80 )
            {
                this.WriteByte( (byte) ( num | 0x80 ) );
                num = num >> 7;
            }
            this.WriteByte( (byte) num );
        }
        
        /// <summary>
        /// Writes an Int32 using compressed representation <see cref="NativeExtensions.GetCompressedUInt32(uint)"/>.
        /// </summary>
        /// <param name="value">Value to be written.</param>
        public void WriteCompressedUInt32(int value)
        {
            this.WriteCompressedUInt32( (uint) value );
        }


        /// <summary>
        /// Writes an UInt32 using compressed representation <see cref="NativeExtensions.GetCompressedUInt32(uint)"/>.
        /// </summary>
        /// <param name="value">Value to be written.</param>
        public void WriteCompressedUInt32( uint value)
        {
            if ( value <= 127 )
            {
                this.WriteByte( (byte) value );
            }
            else if ( value <= 0x3FFF )
            {
                this.WriteUInt16( (ushort) NativeExtensions.GetCompressedUInt32( value) );
            }
            else
            {
                this.WriteUInt32( NativeExtensions.GetCompressedUInt32( value ) );
            }
        }

        /// <summary>
        /// Writes compressed int32, using variable-size representation similar to PE NibbleReader reader.
        /// </summary>
        public void WriteCompressedInt32(int value)
        {
            int negativeMask = value >> 31;

            const int oneByteMask = unchecked( (int) 0xFFFFFFC0 );
            const int twoByteMask = unchecked( (int) 0xFFFFE000 );
            const int fourByteMask = unchecked( (int) 0xF0000000 );

            if ( ( value & oneByteMask ) == ( negativeMask & oneByteMask ) )
            {
                int b0 = ( ( value & 0x0000003F ) << 1 ) | ( negativeMask & 1 );
                this.WriteByte( (byte) b0 );
            }
            else if ( ( value & twoByteMask ) == ( negativeMask & twoByteMask ) )
            {
                int bb10 = ( ( value & 0x00001FFF ) << 1 ) | ( negativeMask & 1 );
                this.WriteUInt16( NativeExtensions.ChangeEndiannessUInt16((ushort) ( 0x8000 | bb10 )) );
            }
            else if ( ( value & fourByteMask ) == ( negativeMask & fourByteMask ) )
            {
                int bbbb3210 = ( ( value & 0x0FFFFFFF ) << 1 ) | ( negativeMask & 1 );
                this.WriteUInt32( NativeExtensions.ChangeEndiannessUInt32((uint) ( unchecked( (int) 0xC0000000 ) | bbbb3210 )) );
            }
            else
            {
                throw new ArgumentOutOfRangeException();
            }
        }

        #region double, char, sbyte, float

        /// <summary>
        /// Writes a double in a type-safe manner.
        /// </summary>
        /// <param name="value">Value to be written.</param>
        public unsafe void WriteDouble( double value )
        {
            this.FastReserve( 8 );
            double* pValue = (double*)this.cursor;
            *pValue = value;
            this.cursor += 8;
        }

        /// <summary>
        /// Writes a char in a type-safe manner.
        /// </summary>
        /// <param name="value">Value to be written.</param>
        public unsafe void WriteChar( char value )
        {
            this.FastReserve( 2 );
            char* pValue = (char*)this.cursor;
            *pValue = value;
            this.cursor += 2;
        }

        
        /// <summary>
        /// Writes a signed byte in a type-safe manner.
        /// </summary>
        /// <param name="value">Value to be written.</param>
        public unsafe void WriteSByte( sbyte value )
        {
            this.FastReserve( 1 );
            sbyte* pValue = (sbyte*)this.cursor;
            *pValue = value;
            this.cursor ++;
        }

        /// <summary>
        /// Writes a float in a type-safe manner.
        /// </summary>
        /// <param name="value">Value to be written.</param>
        public unsafe void WriteSingle( float value )
        {
            this.FastReserve( 4 );
            float* pValue = (float*)this.cursor;
            *pValue = value;
            this.cursor += 4;
        }

        #endregion

        public override string ToString()
        {
            return string.Format( "{{{0} Offset={1}}}", GetType().Name, this.Offset );
        }

        public unsafe void WriteUtf8Char( char c )
        {
            int size = Encoding.UTF8.GetByteCount( &c, 1 );
            this.Reserve( size );
            Encoding.UTF8.GetBytes( &c, 1, this.cursor, size );
            this.Move( size );
        }
    }
}
