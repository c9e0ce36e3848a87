/*
 * Points at one serialized value inside a log page, laid out as a one-byte SerializationType tag
 * followed by the payload. The helpers here read an inline length-prefixed UTF-16 string and
 * format values through the logging formatter repository, using a string builder pool shared by
 * all values.
 */
using PostSharp.Frigate.FileFormat.Access;
using PostSharp.Frigate.FileFormat.Serialization;
using PostSharp.Patterns.Formatters;
using PostSharp.Patterns.Utilities;

namespace PostSharp.Frigate.FileFormat.Model
{
    public readonly unsafe partial struct SerializedValueModel
    {
        private readonly LogFilePage page;
        private readonly byte* address;

        internal SerializedValueModel( byte* address, LogFilePage page )
        {
            this.address = address;
            this.page = page;
        }

        public bool IsNull => this.address == null;

        private SerializationType SerializationType => (SerializationType) (*this.address);

        private void* Value => this.address + 1;

        private static readonly UnsafeStringBuilderPool stringBuilderPool = new UnsafeStringBuilderPool( 32 * 1024 - 1, false, 32 );

        private static string Format<T>( T value )
        {
            var stringBuilder = stringBuilderPool.GetInstance();
            // ToString runs before the using block disposes the builder, so the text is captured
            // first.
            using ( stringBuilder )
            {
                FormatterRepository<Patterns.Diagnostics.Formatters.LoggingFormattingRole>.Get<T>().Write( stringBuilder, value );

                return stringBuilder.ToString();
            }
        }

        private string ReadString()
        {
            // The layout is a 16-bit character count followed by the characters. A count of 5
            // copies 10 bytes, starting 2 bytes after the tag.
            var length = *(short*) this.Value;

            var result = new string( '\0', length );

            fixed ( char* destination1 = result )
            {
                BufferHelper.CopyMemory( destination1, (byte*) this.Value + 2, length * 2 );
            }

            return result;
        }

        /// <summary>
        /// Passes true, the same flag StringModel passes from a parameter's Quote attribute.
        /// </summary>
        public override string ToString() => this.ToString( true );
    }
}
