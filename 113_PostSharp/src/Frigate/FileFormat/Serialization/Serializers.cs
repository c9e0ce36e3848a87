/*
 * Holds the per-type serializers that SerializationWriter.TrySerialize uses to fill a record's
 * payload after it has written the length slot and the SerializationType tag. Each serializer
 * exposes the tag to write and a TryWrite that appends the payload through the writer, returning
 * false when the buffer is full. Unmanaged types are copied as raw bytes by the generic TryWrite,
 * strings go through the length-prefixed string overload, and any other type is rendered to text
 * by the logging formatters and stored as a string under the Default tag.
 */
using System;
using System.Runtime.InteropServices;
using PostSharp.Patterns.Diagnostics.Formatters;
using PostSharp.Patterns.Formatters;

namespace PostSharp.Frigate.FileFormat.Serialization
{
    /// <summary>
    /// The payload is the single raw byte.
    /// </summary>
    internal class ByteSerializer : ISerializer<byte>
    {
        public SerializationType SerializationType => SerializationType.Byte;

        public bool TryWrite(SerializationWriter writer, in byte value)
        {
            return writer.TryWrite(value);
        }
    }

    internal class BooleanSerializer : ISerializer<bool>
    {
        public SerializationType SerializationType => SerializationType.Boolean;

        public bool TryWrite(SerializationWriter writer, in bool value)
        {
            // The value is widened to int, so a Boolean payload takes 4 bytes holding 0 or 1.
            int v = value ? 1 : 0;
            return writer.TryWrite(v);
        }
    }

    internal class SByteSerializer : ISerializer<sbyte>
    {
        public SerializationType SerializationType => SerializationType.SByte;

        public bool TryWrite(SerializationWriter writer, in sbyte value)
        {
            return writer.TryWrite(value);
        }
    }

    internal class Int16Serializer : ISerializer<short>
    {
        public SerializationType SerializationType => SerializationType.Int16;

        public bool TryWrite(SerializationWriter writer, in short value)
        {
            return writer.TryWrite(value);
        }
    }

    internal class UInt16Serializer : ISerializer<ushort>
    {
        public SerializationType SerializationType => SerializationType.UInt16;

        public bool TryWrite(SerializationWriter writer, in ushort value)
        {
            return writer.TryWrite(value);
        }
    }

    internal class Int32Serializer : ISerializer<int>
    {
        public SerializationType SerializationType => SerializationType.Int32;

        public bool TryWrite(SerializationWriter writer, in int value)
        {
            return writer.TryWrite(value);
        }
    }

    internal class UInt32Serializer : ISerializer<uint>
    {
        public SerializationType SerializationType => SerializationType.UInt32;

        public bool TryWrite(SerializationWriter writer, in uint value)
        {
            return writer.TryWrite(value);
        }
    }

    internal class Int64Serializer : ISerializer<long>
    {
        public SerializationType SerializationType => SerializationType.Int64;

        public bool TryWrite(SerializationWriter writer, in long value)
        {
            return writer.TryWrite(value);
        }
    }

    internal class UInt64Serializer : ISerializer<ulong>
    {
        public SerializationType SerializationType => SerializationType.UInt64;

        public bool TryWrite(SerializationWriter writer, in ulong value)
        {
            return writer.TryWrite(value);
        }
    }

    internal class SingleSerializer : ISerializer<float>
    {
        public SerializationType SerializationType => SerializationType.Single;

        public bool TryWrite(SerializationWriter writer, in float value)
        {
            return writer.TryWrite(value);
        }
    }

    internal class DoubleSerializer : ISerializer<double>
    {
        public SerializationType SerializationType => SerializationType.Double;

        public bool TryWrite(SerializationWriter writer, in double value)
        {
            return writer.TryWrite(value);
        }
    }

    /// <summary>
    /// Copies the 16 bytes of the decimal unchanged, with no text conversion.
    /// </summary>
    internal class DecimalSerializer : ISerializer<decimal>
    {
        public SerializationType SerializationType => SerializationType.Decimal;

        public bool TryWrite(SerializationWriter writer, in decimal value)
        {
            return writer.TryWrite(value);
        }
    }

    internal class GuidSerializer : ISerializer<Guid>
    {
        public SerializationType SerializationType => SerializationType.Guid;

        public bool TryWrite(SerializationWriter writer, in Guid value)
        {
            return writer.TryWrite(value);
        }
    }


    /// <summary>
    /// Copies the raw struct bytes, with no conversion to text or to another time zone.
    /// </summary>
    internal class DateTimeSerializer : ISerializer<DateTime>
    {
        public SerializationType SerializationType => SerializationType.DateTime;

        public bool TryWrite(SerializationWriter writer, in DateTime value)
        {
            return writer.TryWrite(value);
        }
    }

    internal class DateTimeOffsetSerializer : ISerializer<DateTimeOffset>
    {
        public SerializationType SerializationType => SerializationType.DateTimeOffset;

        public bool TryWrite(SerializationWriter writer, in DateTimeOffset value)
        {
            return writer.TryWrite(value);
        }
    }

    internal class TimeSpanSerializer : ISerializer<TimeSpan>
    {
        public SerializationType SerializationType => SerializationType.TimeSpan;

        public bool TryWrite(SerializationWriter writer, in TimeSpan value)
        {
            return writer.TryWrite(value);
        }
    }

    /// <summary>
    /// Null never reaches this method, because TrySerialize tags nulls before it chooses a
    /// serializer; the writer's string overload would throw on null.
    /// </summary>
    internal class StringSerializer : ISerializer<string>
    {
        public SerializationType SerializationType => SerializationType.String;


        public bool TryWrite(SerializationWriter writer, in string value)
        {
            return writer.TryWrite(value);
        }
    }


    /// <summary>
    /// This is the fallback for types with no dedicated serializer. The value is formatted with the
    /// formatter registered for T under LoggingFormattingRole, and the resulting text is written as
    /// a string payload.
    /// </summary>
    internal class DefaultSerializer<T> : ISerializer<T>
    {
        /// <summary>
        /// A static field in a generic class exists once per closed type, so every value of one T
        /// shares this pool, and builders are rented per call instead of allocated.
        /// </summary>
        private static UnsafeStringBuilderPool stringBuilderPool = new UnsafeStringBuilderPool(short.MaxValue, false, 32);
        public SerializationType SerializationType => SerializationType.Default;


        public bool TryWrite(SerializationWriter writer, in T value)
        {
            using UnsafeStringBuilder sb = stringBuilderPool.GetInstance();
            FormatterRepository<LoggingFormattingRole>.Get<T>().Write( sb, value );
           
            // The using declaration disposes sb only after this call returns, so the unsafe string
            // still points at live builder memory while it is copied into the buffer. If the text
            // is too long for the remaining space, the whole record fails.
            return writer.TryWrite( sb.ToUnsafeString() );
        }
    }
}
