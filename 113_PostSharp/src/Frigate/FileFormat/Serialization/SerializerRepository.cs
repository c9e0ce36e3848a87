/*
 * Maps each type T to the ISerializer<T> that writes it. Primitives, string, decimal, Guid and the
 * date and time types have fixed serializers, and every other type falls back to a formatting
 * serializer. Lookup reads a static field of a nested generic class, one per closed T, so no
 * dictionary is needed.
 */
namespace PostSharp.Frigate.FileFormat.Serialization
{
    internal static class SerializerRepository
    {
        static SerializerRepository()
        {
            Register( new ByteSerializer() );
            Register( new BooleanSerializer() );
            Register( new SByteSerializer() );
            Register( new Int16Serializer() );
            Register( new Int32Serializer() );
            Register( new Int64Serializer() );
            Register( new UInt16Serializer() );
            Register( new UInt32Serializer() );
            Register( new UInt64Serializer() );
            Register( new SingleSerializer() );
            Register( new DoubleSerializer() );
            Register( new StringSerializer() );
            Register( new DecimalSerializer() );
            Register( new GuidSerializer() );
            Register( new DateTimeSerializer() );
            Register( new DateTimeOffsetSerializer() );
            Register( new TimeSpanSerializer() );
        }

        private class Registration<T>
        {
            /// <summary>
            /// There is one field for each T, so int? reads a different slot than int and falls
            /// back to DefaultSerializer.
            /// </summary>
            public static ISerializer<T> Serializer;
        }

        private static ISerializer<T> Register<T>( ISerializer<T> serializer )
        {
            return Registration<T>.Serializer = serializer;
        }

        public static ISerializer<T> GetSerializer<T>()
        {
            // An unregistered type gets a DefaultSerializer<T>, which is cached here on the first
            // request.
            return Registration<T>.Serializer ?? Register( new DefaultSerializer<T>() );
        }
    }
}
