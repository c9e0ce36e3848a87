/*
 * Turns a serialized value back into text. The serialization type recorded with the value decides
 * how the bytes at the value's address are reinterpreted: as a primitive or common struct, or as
 * stored text. The value is then passed to the matching Format overload. Null values give a null
 * string, and an unknown type is reported as an invalid log file.
 */
using PostSharp.Frigate.FileFormat.Serialization;
using System;

namespace PostSharp.Frigate.FileFormat.Model
{
    public readonly unsafe partial struct SerializedValueModel
    {
        /// <summary>
        /// Formats the value as written by the serialization writer: a <see cref="Serialization.SerializationType"/>
        /// byte followed by the value.
        /// </summary>
        /// <param name="quote">Whether a string value is put between quotes.</param>
        public string ToString( bool quote )
        {
            // This check comes before the serialization type is read. A null model returns null
            // without touching the value's address.
            if ( this.IsNull )
            {
                return null;
            }

            switch ( this.SerializationType )
            {
                case SerializationType.Null:
                    return null;

                case SerializationType.Byte:
                    // Each case reads the bytes at Value as the type its tag names. The width read
                    // (1 byte here, 8 for Int64) must match what the writer stored.
                    return Format( *(byte*) this.Value );

                case SerializationType.Boolean:
                    // A boolean is stored as a four-byte int, and any nonzero value formats as
                    // true. For example, 0 gives false and 1 gives true.
                    return Format( *(int*) this.Value != 0 );

                case SerializationType.SByte:
                    return Format( *(sbyte*) this.Value );

                case SerializationType.Int16:
                    return Format( *(short*) this.Value );

                case SerializationType.UInt16:
                    return Format( *(ushort*) this.Value );

                case SerializationType.Int32:
                    return Format( *(int*) this.Value );

                case SerializationType.UInt32:
                    return Format( *(uint*) this.Value );

                case SerializationType.Int64:
                    return Format( *(long*) this.Value );

                case SerializationType.UInt64:
                    return Format( *(ulong*) this.Value );

                case SerializationType.Single:
                    return Format( *(float*) this.Value );

                case SerializationType.Double:
                    return Format( *(double*) this.Value );

                case SerializationType.Decimal:
                    return Format( *(decimal*) this.Value );

                case SerializationType.Guid:
                    return Format( *(Guid*) this.Value );

                case SerializationType.DateTime:
                    return Format( *(DateTime*) this.Value );

                case SerializationType.DateTimeOffset:
                    return Format( *(DateTimeOffset*) this.Value );

                case SerializationType.TimeSpan:
                    return Format( *(TimeSpan*) this.Value );

                case SerializationType.String:
                    // Quotes are added around the text as it is, with no escaping. For example,
                    // the text ab becomes "ab" with quote and ab without it.
                    return quote ? "\"" + this.ReadString() + "\"" : this.ReadString();

                // A Default value holds text the writer has already produced, so it is returned
                // unquoted whatever quote says.
                case SerializationType.Default:
                    // Formatted by the writer.
                    return this.ReadString();

                default:
                    // An unrecognized type tag cannot be read, so it is reported as a malformed
                    // log file rather than formatted.
                    throw new InvalidLogFileException( $"Unknown serialization type {this.SerializationType}." );
            }
        }
    }
}
