/*
 * Decodes values from a metadata blob through a BufferReader, advancing the reader past each value
 * it reads. Handles compressed unsigned integers and strings prefixed with a length or a single
 * 0xFF null marker. Also reads fixed-size primitives chosen by IntrinsicType. The integer and
 * string readers inspect the current byte through a raw pointer before moving the reader.
 */
using System;
using PostSharp.Sdk.Buffers;
using PostSharp.Sdk.CodeModel;

internal static class MetadataReaderHelpers
{
    public static unsafe uint ReadCompressedUInt32( ref BufferReader reader )
    {
        byte* position = (byte*) (void*) (IntPtr) reader.CurrentPosition;
        int value;

        // High bit clear means a one-byte value from 0 to 0x7F; for example 0x03 gives 3.
        if ( (*position & 0x80) == 0 )
        {
            value = *position;
            reader.Move( 1 );
            return (uint) value;
        }

        // Prefix bits 10 mean two bytes carrying 14 bits; for example 0x80 0x80 gives 0x0080,
        // which is 128.
        if ( (*position & 0xC0) == 0x80 )
        {
            value = (position[0] & 0x3F) << 8;
            value |= position[1];
            reader.Move( 2 );
        }
        else
        {
            // Otherwise four bytes carry 29 bits; for example 0xC0 0x00 0x40 0x00 gives 0x4000,
            // which is 16384.
            value = (position[0] & 0x1F) << 24;
            value |= position[1] << 16;
            value |= position[2] << 8;
            value |= position[3];
            reader.Move( 4 );
        }

        return (uint) value;
    }

    public static unsafe string ReadCompressedString( ref BufferReader reader )
    {
        byte* position = (byte*) (void*) (IntPtr) reader.CurrentPosition;
        // A leading 0xFF stands for a null string and consumes one byte; otherwise a compressed
        // length precedes that many UTF-8 bytes.
        if ( *position == 0xFF )
        {
            reader.ReadByte();
            return null;
        }

        uint length = ReadCompressedUInt32( ref reader );
        return reader.ReadStringUtf8( (int) length );
    }

    /// <summary>
    /// Only the listed integer, char and floating types are handled; any other IntrinsicType, such
    /// as Boolean, throws ArgumentOutOfRangeException.
    /// </summary>
    public static object ReadPrimitiveValue( ref BufferReader reader, IntrinsicType type )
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
            default:
                throw new ArgumentOutOfRangeException( "type" );
        }
    }
}
