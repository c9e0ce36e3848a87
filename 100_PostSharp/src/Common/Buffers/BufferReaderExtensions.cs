/*
 * Static helpers that decode values from a BufferReader passed by ref, so each read moves the
 * caller's reader forward. ReadPrefixedString builds on ReadCompressedUInt32 to decode a string
 * that may be null. Read decodes one numeric or char primitive, chosen by an IntrinsicType, and
 * returns it boxed as object.
 */
using System;
using PostSharp.Sdk.Buffers;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Common.Buffers
{
    internal static class BufferReaderExtensions
    {
        public static uint ReadCompressedUInt32( ref BufferReader reader )
        {
            return reader.ReadCompressedUInt32();
        }

        public static int ReadCompressedInt32( ref BufferReader reader )
        {
            return reader.ReadCompressedInt32();
        }

        public static unsafe string ReadPrefixedString( ref BufferReader reader )
        {
            // Peeks at the byte at CurrentPosition without consuming it. 0xFF is the null marker
            // and is skipped with ReadByte; any other byte is the first byte of the compressed
            // length.
            if ( *( byte* ) ( nint ) reader.CurrentPosition == 0xFF )
            {
                // value is null
                reader.ReadByte();
                return null;
            }
            else
            {
                uint length = ReadCompressedUInt32( ref reader );
                // The length counts UTF-8 bytes, not characters, and is cast to int for
                // ReadStringUtf8.
                return reader.ReadStringUtf8( (int) length );
            }
        }

        public static object Read( ref BufferReader reader, IntrinsicType type )
        {
            switch ( type )
            {
                case IntrinsicType.SByte:
                    return reader.ReadSByte();

                case IntrinsicType.Byte:
                    return reader.ReadByte();

                case IntrinsicType.Int16:
                    return reader.ReadInt16();

                case IntrinsicType.UInt16:
                    return reader.ReadUInt16();

                case IntrinsicType.Int32:
                    return reader.ReadInt32();

                case IntrinsicType.UInt32:
                    return reader.ReadUInt32();

                case IntrinsicType.Int64:
                    return reader.ReadInt64();

                case IntrinsicType.UInt64:
                    return reader.ReadUInt64();

                case IntrinsicType.Char:
                    return reader.ReadChar();

                case IntrinsicType.Single:
                    return reader.ReadSingle();

                case IntrinsicType.Double:
                    return reader.ReadDouble();

                // Any IntrinsicType not listed above is rejected with ArgumentOutOfRangeException
                // instead of being read.
                default:
                    throw new ArgumentOutOfRangeException( nameof(type) );
            }
        }
    }
}
