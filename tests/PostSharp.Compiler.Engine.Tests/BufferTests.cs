/*
 * Round-trips the compressed integers of the blob and signature heaps and the segmented writer
 * that holds them. Write runs one action on a new SegmentedBufferWriter and returns its bytes.
 * Read pins those bytes for a BufferReader, runs one read, and asserts that the reader ended
 * exactly at the last byte, so an encoding of the wrong length fails even when the value matches.
 */
using System;
using System.Runtime.InteropServices;
using PostSharp.Sdk.Buffers;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.MarshalTypes;
using PostSharp.Sdk.Extensibility.Licensing;
using Xunit;

namespace PostSharp.Compiler.Engine.Tests
{
    // The blob and signature heaps rest on the compressed integers of ECMA-335 II.23.2, written by the module
    // writer's segmented buffers and read back by the buffer reader.
    public class BufferTests
    {
        /// <summary>
        /// Licensing is process-wide state; the guard skips initialization once an earlier test has
        /// done it.
        /// </summary>
        public BufferTests()
        {
            if ( !LocalUserLicenseManager.IsInitialized )
                LocalUserLicenseManager.InitializeDirect<LocalUserLicenseManager>();
        }

        /// <summary>
        /// One byte up to 0x7F, two bytes marked 10 up to 0x3FFF, four bytes marked 110 up to
        /// 0x1FFFFFFF, high byte first: 0x80 becomes 0x8000 | 0x80, written 80 80.
        /// </summary>
        [Theory]
        [InlineData( 3u, "03" )]
        [InlineData( 0x7Fu, "7F" )]
        [InlineData( 0x80u, "8080" )]
        [InlineData( 0x3FFFu, "BFFF" )]
        [InlineData( 0x4000u, "C0004000" )]
        [InlineData( 0x1FFFFFFFu, "DFFFFFFF" )]
        public void CompressedUnsignedIntegers( uint value, string expected )
        {
            byte[] bytes = Write( w => w.WriteCompressedUInt32( value ) );

            Assert.Equal( expected, BitConverter.ToString( bytes ).Replace( "-", "" ) );
            Assert.Equal( value, Read( bytes, ( ref BufferReader r ) => r.ReadCompressedUInt32() ) );
        }

        /// <summary>
        /// The value is shifted left one bit inside the width of its form, with the sign in the low
        /// bit: 3 gives 06, and -3 as the 7-bit 0x7D gives (0x7D &lt;&lt; 1) &amp; 0x7F | 1 = 0x7B;
        /// -64 still fits one byte where 64 needs two.
        /// </summary>
        [Theory]
        [InlineData( 3, "06" )]
        [InlineData( -3, "7B" )]
        [InlineData( 64, "8080" )]
        [InlineData( -64, "01" )]
        [InlineData( 8192, "C0004000" )]
        [InlineData( -8192, "8001" )]
        [InlineData( 268435455, "DFFFFFFE" )]
        [InlineData( -268435456, "C0000001" )]
        public void CompressedSignedIntegers( int value, string expected )
        {
            byte[] bytes = Write( w => w.WriteCompressedInt32( value ) );

            Assert.Equal( expected, BitConverter.ToString( bytes ).Replace( "-", "" ) );
            Assert.Equal( value, Read( bytes, ( ref BufferReader r ) => r.ReadCompressedInt32() ) );
        }

        [Fact]
        public void SegmentedWriterKeepsBytesAcrossSegments()
        {
            using ( SegmentedBufferWriter writer = new SegmentedBufferWriter( 16 ) )
            {
                for ( int i = 0; i < 1000; i++ )
                {
                    writer.WriteInt32( i );
                }

                byte[] bytes = writer.ToArray();

                // 1000 Int32 values make 4000 bytes, each read back at offset i * 4 to show that
                // nothing moved at a segment boundary.
                Assert.Equal( 4000, bytes.Length );
                for ( int i = 0; i < 1000; i++ )
                {
                    Assert.Equal( i, BitConverter.ToInt32( bytes, i * 4 ) );
                }
            }
        }

        [Fact]
        public void IncludingAReusedWriterTakesOnlyItsNewBytes()
        {
            using ( SegmentedBufferWriter writer = new SegmentedBufferWriter( 16 ) )
            using ( SegmentedBufferWriter included = new SegmentedBufferWriter( 16 ) )
            {
                writer.WriteInt32( 1 );

                // The included writer filled several segments, then was reset and reused for fewer bytes.
                for ( int i = 0; i < 20; i++ )
                {
                    included.WriteInt32( 99 );
                }

                // Reset drops the 80 earlier bytes, so the expected result holds only 1, 2 and 3
                // as little-endian Int32 values.
                included.Reset();
                included.WriteInt32( 2 );

                writer.Include( included );
                writer.WriteInt32( 3 );

                Assert.Equal( "010000000200000003000000", BitConverter.ToString( writer.ToArray() ).Replace( "-", "" ) );
            }
        }

        // The marshalling descriptor of an array sized by a constant alone (no size parameter: multiplier 0) is read
        // back with the same multiplier.
        [Fact]
        public void ArrayMarshalTypeKeepsItsSizeMultiplier()
        {
            byte[] bytes = Write( w => new ArrayMarshalType( UnmanagedType.I4, 0, 4, 0, -1 ).Write( w ) );

            ArrayMarshalType read = (ArrayMarshalType) Read( bytes, ( ref BufferReader r ) => MarshalType.Read( ref r ) );
            Assert.Equal( (0, 4, 0), (read.ArraySizeParameterIndex, read.AdditionalSize, read.SizeMultiplier) );
        }

        // The descriptor of an array of interfaces carries the element's IID parameter before the size fields.
        [Fact]
        public void ArrayOfInterfacesMarshalTypeKeepsItsSizeParameter()
        {
            ArrayMarshalType written = new ArrayMarshalType( UnmanagedType.Interface, 2, 0, 1, 1 );
            byte[] bytes = Write( w => written.Write( w ) );

            ArrayMarshalType read = (ArrayMarshalType) Read( bytes, ( ref BufferReader r ) => MarshalType.Read( ref r ) );
            Assert.Equal( 2, read.ArraySizeParameterIndex );
            Assert.True( read.Equals( (MarshalType) written ) );
        }

        /// <summary>
        /// Func cannot take a ref parameter; passed by ref, the position that a read advances is
        /// the one IsAtEnd checks afterwards.
        /// </summary>
        private delegate T ReadFunc<T>( ref BufferReader reader );

        private static byte[] Write( Action<SegmentedBufferWriter> write )
        {
            using ( SegmentedBufferWriter writer = new SegmentedBufferWriter() )
            {
                write( writer );
                return writer.ToArray();
            }
        }

        private static unsafe T Read<T>( byte[] bytes, ReadFunc<T> read )
        {
            // Pinning keeps the array in place while the reader holds a raw pointer into it.
            fixed ( byte* p = bytes )
            {
                BufferReader reader = new BufferReader( p, bytes.Length );
                T value = read( ref reader );
                Assert.True( reader.IsAtEnd );
                return value;
            }
        }
    }
}
