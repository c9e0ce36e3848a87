using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;

namespace PostSharp.Sdk.Buffers
{
    [SuppressMessage("ReSharper", "SuspiciousTypeConversion.Global")]
    internal abstract unsafe class BufferWriter
    {
        // The following fields are the basis for pointer to offset conversion in PointerToOffset.
        //
        // The CurrentSegmentStart field gives the base pointer for conversions and the CurrentSegmentOffset
        // gives the base offset for conversions.
        //
        // Generally the two base values are the same, but in a BufferSpan the CurrentSegmentOffset value
        // corresponds to the offset of the span start.
        //
        // When PointerToOffset it asked to convert a pointer that falls outside the segment it has to
        // calculate the offset in the full buffer (which causes a lot of overhead).
        private byte* currentSegmentStart;
        private int currentSegmentOffset;
        private byte* currentSegmentEnd;
        private byte* cursor;

        protected abstract int PointerToOffsetImpl( void* pointer );

        protected abstract void* OffsetToPointerImpl( int offset );

        protected abstract byte* ReserveImpl( int bytes );

        /// <summary>
        /// Determines wheter the current spans are on the same segment. A colleciton
        /// is typically split in several ManagedBuffers (memory pages), that are
        /// loaded on-demand. It is necessary to call this method in the Writing method
        /// of a Collection for example, because the pointer returned from span need to be invalidated
        /// when a new segment is loaded.
        /// </summary>
        [ConditionalAttribute( "ASSERT" )]
        public abstract void AssertOnSameSegment( void* a, void* b );

        [ConditionalAttribute( "ASSERT" )]
        protected void Freeze()
        {
        }

        public int Offset
        {
            get => (int) ( cursor - currentSegmentStart ) + currentSegmentOffset;
        }

        protected byte* CurrentPosition
        {
            get => cursor;

            set => cursor = value;
        }

        public byte* CurrentSegmentStart => this.currentSegmentStart;

        /// <summary>
        /// Converts an absolute memory address into an offset relative to the start of the buffer.
        /// </summary>
        /// <param name="pointer">An address in the buffer.</param>
        /// <returns>The corresponding buffer offset.</returns>
        public int PointerToOffset( void* pointer )
        {
            if ( pointer <= currentSegmentStart || pointer > currentSegmentEnd )
            {
                return this.PointerToOffsetImpl( pointer );
            }

            return ( int ) ( ( (byte*) pointer - currentSegmentStart ) / sizeof( byte ) ) + this.currentSegmentOffset;
        }

        public void* OffsetToPointer( int offset )
        {
            if ( offset <= currentSegmentOffset || offset > currentSegmentOffset + ( currentSegmentEnd - currentSegmentStart ) )
            {
                return this.OffsetToPointerImpl( offset );
            }

            return currentSegmentStart + ( offset - currentSegmentOffset );
        }

        protected void SetCurrentSegment( int offset, byte* origin, int size )
        {
            this.currentSegmentStart = origin;
            this.currentSegmentOffset = offset;
            this.currentSegmentEnd = origin + size;
        }

        /// <summary>
        /// Ensures that the underlying buffer has enough size to accomodate at least the specified number of bytes.
        /// </summary>
        /// <param name="bytes">Indicates the size to reserve, in bytes.</param>
        public void Reserve( int bytes ) => this.GetAddress( bytes );

        /// <summary>
        /// Ensures that the underlying buffer has enough size to accomodate at least the specified number of bytes,
        /// and returns the address at which this space can be written.
        /// </summary>
        /// <param name="bytes">Indicates the size to reserve, in bytes.</param>
        /// <returns>A memory address at which the space has been reserved.</returns>
        public byte* GetAddress( int bytes )
        {
            // Shortcut for common case.
            if ( cursor + bytes < currentSegmentEnd )
            {
                return cursor;
            }

            // Current ManagedBuffer too small, reserve a new one.
            return this.ReserveImpl( bytes );
        }

        public bool InCurrentSegment( byte* address )
        {
            return address >= currentSegmentStart && address < currentSegmentEnd;
        }

        [ConditionalAttribute( "ASSERT" )]
        public void AssertInCurrentSegment( int relativeOffset )
        {
            var bytes = this.cursor + relativeOffset;
            if ( bytes < this.currentSegmentStart || bytes >= this.currentSegmentEnd )
            {
                throw new AssertionFailedException();
            }
        }


        [ConditionalAttribute( "ASSERT" )]
        private void CheckNotFrozen()
        {
        }

        private void FastReserve( int bytes )
        {
            if ( this.cursor + bytes > this.currentSegmentEnd )
            {
                this.ReserveImpl( bytes );
            }
        }

        [ConditionalAttribute( "ASSERT" )]
        public void AssertAligned( uint alignment = 4 )
        {
            if ( this.Offset % alignment != 0 )
            {
                throw new AssertionFailedException( "Not aligned." );
            }
        }

        /// <summary>
        /// Moves up to the next aligned position.
        /// Reserves space as necessary.
        /// </summary>
        public void Align( uint alignment = 4 )
        {
            this.CheckNotFrozen();
            var i = this.Offset % alignment;

            if ( i != 0 )
            {
                this.Move( (int) ( alignment - i ) );
            }
        }

        /// <summary>
        /// Moves the current position of the specified number of bytes, without initializing the content.
        /// Reserves some space as necessary.
        /// </summary>
        /// <param name="bytes">Number of bytes to move.</param>
        /// <returns>The pointer to the position before the move.</returns>
        public byte* Move( int bytes )
        {
            this.CheckNotFrozen();
            this.FastReserve( bytes );
            byte* buffer = cursor;
            cursor += bytes;
            return buffer;
        }

        public void WriteStringUtf16( string str )
        {
            fixed ( char* pString = str )
            {
                this.WriteBytes( (byte*) pString, str.Length * sizeof( char ) );
            }
        }


        public void WriteNullTerminatedStringUtf8( string s ) => this.WriteNullTerminatedStringUtf8( s, Encoding.UTF8 );

        public void WriteNullTerminatedStringUtf8( string s, Encoding encoding )
        {
            this.WriteString( s, encoding );
            this.WriteByte( 0 );
        }

        public int WriteString( string s, Encoding encoding ) => this.WriteString( s, encoding, s.Length );

        public int WriteString( string s, Encoding encoding, int charCount )
        {
            var max = encoding.GetMaxByteCount( charCount );

            this.FastReserve( max + 1 );

            int byteCount;
            fixed ( char* chars = s )
            {
                byteCount = encoding.GetBytes( chars, charCount, this.cursor, max );
            }

            this.Move( byteCount );
            return byteCount;
        }

        public void WritePrefixedStringUtf16( string value )
        {
            if ( value == null )
            {
                this.WriteByte( 255 );
                return;
            }

            this.FastReserve( value.Length * sizeof( char ) + 4 );
            this.WriteCompressedUInt32( (uint) value.Length );
            this.WriteStringUtf16( value );
        }

        public void WritePrefixedString( string value ) => this.WritePrefixedString( value, Encoding.UTF8 );

        public void WritePrefixedString( string value, Encoding encoding )
        {
            if ( value == null )
            {
                this.WriteByte( 255 );
                return;
            }

            var byteBuffer = encoding.GetBytes( value );
            this.FastReserve( byteBuffer.Length + 4 );
            this.WriteCompressedUInt32( (uint) byteBuffer.Length );
            this.WriteBytes( byteBuffer );
        }


        public void WriteBytes( IManagedBuffer buffer ) => this.WriteBytes( (byte*) buffer.Address, buffer.Length );

        public void WriteBytes( ReadOnlySpan<byte> buffer )
        {
            fixed ( byte* pAddress = &buffer.GetPinnableReference() )
            {
                WriteBytes( pAddress, buffer.Length );
            }
        }

        public void WriteBytes( byte* bytes, int count )
        {
            this.CheckNotFrozen();
            this.FastReserve( count );
            BufferUtilities.CopyMemory( bytes, this.cursor, count );
            this.cursor += count;
        }

        public void WriteBytes( byte[] bytes )
        {
            fixed ( byte* pBytes = bytes )
            {
                this.WriteBytes( pBytes, bytes.Length );
            }
        }

        public void WriteBytes( byte[] bytes, int offset, int count )
        {
            fixed ( byte* pBytes = bytes )
            {
                this.WriteBytes( pBytes + offset, count );
            }
        }

        public void WriteBytes( byte value, int count )
        {
            this.FastReserve( count );

            for ( int i = 0; i < (int) count; i++ )
            {
                this.WriteByte( value );
            }
        }

        public void WriteByte( byte value )
        {
            this.FastReserve( sizeof( byte ) );

            var ptr = this.cursor;
            *ptr = value;
            this.cursor++;
        }

        public void WriteInt16( short value )
        {
            this.FastReserve( sizeof( short ) );

            var ptr = (short*) (this.cursor);
            *ptr = value;
            this.cursor += 2;
        }

        public void WriteInt32( int value )
        {
            this.FastReserve( sizeof( int ) );

            var pInt = (int*) this.cursor;
            *pInt = value;
            this.cursor += 4;
        }

        public void WriteInt64( long value )
        {
            this.FastReserve( sizeof( long ) );

            var pInt = (long*) this.cursor;
            *pInt = value;
            this.cursor += 8;
        }

        public void WriteUInt16( ushort value )
        {
            this.FastReserve( sizeof( ushort ) );

            var pInt = (ushort*) this.cursor;
            *pInt = value;
            this.cursor += 2;
        }

        public void WriteUInt32( uint value )
        {
            this.FastReserve( sizeof( uint ) );

            var pInt = (uint*) this.cursor;
            *pInt = value;
            this.cursor += 4;
        }

        public void WriteUInt64( ulong value )
        {
            this.FastReserve( sizeof( ulong ) );

            var pInt = (ulong*) this.cursor;
            *pInt = value;
            this.cursor += 8;
        }

        public void WriteGuid( Guid value )
        {
            this.FastReserve( sizeof( Guid ) );

            var pInt = (Guid*) this.cursor;
            *pInt = value;
            this.cursor += sizeof( Guid );
        }


        public void Write7BitEncodedInteger( int value )
        {
            var v = (uint) value;
            while ( v >= 0x80 )
            {
                this.WriteByte( (byte) ( v | 0x80 ) );
                v >>= 7;
            }

            this.WriteByte( (byte) v );
        }

        public void WriteCompressedUInt32( int value ) => this.WriteCompressedUInt32( (uint) value );

        public void WriteCompressedUInt32( uint value )
        {
            if ( value <= 0x7F )
            {
                this.WriteByte( (byte) value );
            }
            else if ( value <= 0x3FFF )
            {
                this.WriteUInt16( (ushort) NativeExtensions.GetCompressedUInt32( value ) );
            }
            else
            {
                this.WriteUInt32( NativeExtensions.GetCompressedUInt32( value ) );
            }
        }

        // Reference implementation given here:
        // https://github.com/dotnet/roslyn/blob/2c8e15319a037c42df1f69519cd41c094a661e44/src/Compilers/Core/Desktop/BlobBuilder.cs#L159-L196
        public void WriteCompressedInt32( int value )
        {
            var signExtendedSign = value >> 31;
            if ( ( ( value & ~0x3F ) == ( signExtendedSign & ~0x3F ) ) )
            {
                var u = ( ( value & 0x3F ) << 1 ) | ( signExtendedSign & 1 );
                this.WriteByte( (byte) u );
            }
            else if ( ( ( value & ~0x1FFF ) == ( signExtendedSign & ~0x1FFF ) ) )
            {
                var u = ( ( value & 0x1FFF ) << 1 ) | ( signExtendedSign & 1 );
                this.WriteUInt16( NativeExtensions.ChangeEndiannessUInt16( (ushort) ( 0x8000 | u ) ) );
            }
            else if ( ( ( value & ~0x0FFFFFFF ) == ( signExtendedSign & ~0x0FFFFFFF ) ) )
            {
                var u = ( ( value & 0x0FFFFFFF ) << 1 ) | ( signExtendedSign & 1 );
                this.WriteUInt32( NativeExtensions.ChangeEndiannessUInt32( (uint) ( 0xC0000000 | (uint) u ) ) );
            }
            else
            {
                throw new AssertionFailedException();
            }
        }

        public void WriteDouble( double value )
        {
            this.FastReserve( sizeof( double ) );

            var pValue = (double*) this.cursor;
            *pValue = value;
            this.cursor += 8;
        }

        public void WriteChar( char value )
        {
            this.FastReserve( sizeof( char ) );

            var pValue = (char*) this.cursor;
            *pValue = value;
            this.cursor += sizeof( char );
        }

        public void WriteSByte( sbyte value )
        {
            this.FastReserve( sizeof( sbyte ) );

            var pValue = (sbyte*) this.cursor;
            *pValue = value;
            this.cursor += 1;
        }

        public void WriteSingle( float value )
        {
            this.FastReserve( sizeof( float ) );

            var pValue = (float*) this.cursor;
            *pValue = value;
            this.cursor += 4;
        }

        public override string ToString() => string.Format( CultureInfo.InvariantCulture, "{{{0} Offset={1}}}", this.GetType().Name, this.Offset );

        public void WriteUtf8Char( char c )
        {
            var byteSize = Encoding.UTF8.GetByteCount( &c, 1 );
            this.Reserve( byteSize );
            Encoding.UTF8.GetBytes( &c, 1, this.cursor, byteSize );
            this.Move( byteSize );
        }
    }
}
