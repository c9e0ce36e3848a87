using System;

namespace PostSharp.Serialization
{
    /// <summary>
    /// Writes and reads the objects of one type for the <see cref="PortableFormatter"/>. Two-phase serializers
    /// (reference types) first create the object from its constructor arguments, then set its fields from its
    /// initialization arguments, so that objects can refer to each other in cycles.
    /// </summary>
    public interface ISerializer
    {
        /// <summary>
        /// Gets whether the object is created before its fields are read (<see cref="DeserializeFields"/>).
        /// </summary>
        bool IsTwoPhase { get; }

        object CreateInstance( Type type, IArgumentsReader constructorArguments );

        void DeserializeFields( ref object obj, IArgumentsReader initializationArguments );

        void SerializeObject( object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments );

        /// <summary>
        /// Converts a deserialized value to the type that the reader of the value asks for.
        /// </summary>
        object Convert( object value, Type targetType );
    }

    /// <summary>
    /// Gives the serializers of a type.
    /// </summary>
    public interface ISerializerFactory
    {
        ISerializer CreateSerializer( Type objectType );
    }

    /// <summary>
    /// Gives the <see cref="ISerializerFactory"/> of a type; providers form a chain through <see cref="NextProvider"/>.
    /// </summary>
    public interface ISerializerFactoryProvider
    {
        /// <summary>
        /// Gets the factory of <paramref name="objectType"/> (a generic type definition for generic types), or
        /// <c>null</c>.
        /// </summary>
        ISerializerFactory GetSerializerFactory( Type objectType );

        /// <summary>
        /// Gets the type serialized in place of <paramref name="objectType"/>, or <c>null</c>.
        /// </summary>
        Type GetSurrogateType( Type objectType );

        ISerializerFactoryProvider NextProvider { get; }
    }

    /// <summary>
    /// Named values that a serializer writes (constructor or initialization arguments of an object). The scope,
    /// usually the name of the declaring type, keeps apart fields of the same name in a class and its base.
    /// </summary>
    public interface IArgumentsWriter
    {
        void SetValue( string name, object value, string scope = null );
    }

    /// <summary>
    /// Named values that a serializer reads back.
    /// </summary>
    public interface IArgumentsReader
    {
        /// <summary>
        /// Gets a value, or <c>default(T)</c> when it was not written.
        /// </summary>
        T GetValue<T>( string name, string scope = null );

        bool TryGetValue<T>( string name, out T value, string scope = null );
    }

    /// <summary>
    /// Implemented by objects that want to be told when the <see cref="PortableFormatter"/> serializes them and when it
    /// has finished reading the whole graph they belong to.
    /// </summary>
    public interface ISerializationCallback
    {
        void OnDeserialized();

        void OnSerializing();
    }

    /// <summary>
    /// Passed (as <c>null</c>) to the deserializing constructors that serializers call, which leave the fields to
    /// <see cref="ISerializer.DeserializeFields"/>.
    /// </summary>
    public sealed class PortableFormatterConstructorContext
    {
        private PortableFormatterConstructorContext()
        {
        }
    }

    /// <summary>
    /// Thrown when the <see cref="PortableFormatter"/> cannot serialize or deserialize an object.
    /// </summary>
    [Serializable]
    public class PortableSerializationException : Exception
    {
        public PortableSerializationException( string message )
            : base( message )
        {
        }

        public PortableSerializationException( string message, Exception innerException )
            : base( message, innerException )
        {
        }

        protected PortableSerializationException( System.Runtime.Serialization.SerializationInfo info,
                                                   System.Runtime.Serialization.StreamingContext context )
            : base( info, context )
        {
        }
    }
}
