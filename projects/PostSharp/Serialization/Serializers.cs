using System;
using PostSharp.Extensibility;

namespace PostSharp.Serialization
{
    /// <summary>
    /// Receives the arguments that a serializer writes for an object: named values, with a scope (the name of the
    /// declaring type) that keeps apart the same name in a base and a derived class.
    /// </summary>
    public interface IArgumentsWriter
    {
        void SetValue( string name, object value, string scope = null );
    }

    /// <summary>
    /// Gives a serializer the arguments written for an object (see <see cref="IArgumentsWriter"/>).
    /// </summary>
    public interface IArgumentsReader
    {
        /// <summary>
        /// Gets a value, or the default value of <typeparamref name="T"/> when none was written under this name.
        /// </summary>
        T GetValue<T>( string name, string scope = null );

        bool TryGetValue<T>( string name, out T value, string scope = null );
    }

    /// <summary>
    /// Serializes and deserializes the objects of one type for the <see cref="PortableFormatter"/>. A two-phase
    /// serializer creates the object from its constructor arguments first, and fills it from its initialization
    /// arguments once every object of the graph exists (so that references may form cycles).
    /// </summary>
    public interface ISerializer
    {
        void SerializeObject( object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments );

        object CreateInstance( Type type, IArgumentsReader constructorArguments );

        void DeserializeFields( ref object obj, IArgumentsReader initializationArguments );

        /// <summary>
        /// Converts a deserialized value into the type that the referencing object expects.
        /// </summary>
        object Convert( object value, Type targetType );

        bool IsTwoPhase { get; }
    }

    /// <summary>
    /// Base class of the serializers of reference types (two-phase: the references of the object graph may form
    /// cycles).
    /// </summary>
    public abstract class ReferenceTypeSerializer : ISerializer
    {
        /// <summary>
        /// Creates the object, before its fields are read.
        /// </summary>
        public abstract object CreateInstance( Type type, IArgumentsReader constructorArguments );

        public abstract void SerializeObject( object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments );

        /// <summary>
        /// Fills the fields of the object once every object of the graph has been created.
        /// </summary>
        public abstract void DeserializeFields( object obj, IArgumentsReader initializationArguments );

        void ISerializer.DeserializeFields( ref object obj, IArgumentsReader initializationArguments )
        {
            this.DeserializeFields( obj, initializationArguments );
        }

        object ISerializer.Convert( object value, Type targetType )
        {
            return value;
        }

        bool ISerializer.IsTwoPhase
        {
            get { return true; }
        }
    }

    /// <summary>
    /// Base class of the serializers of value types: the value is read in one phase, from its constructor
    /// arguments.
    /// </summary>
    public abstract class ValueTypeSerializer<T> : ISerializer
        where T : struct
    {
        public abstract void SerializeObject( T value, IArgumentsWriter constructorArguments );

        public abstract T DeserializeObject( IArgumentsReader constructorArguments );

        void ISerializer.SerializeObject( object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments )
        {
            this.SerializeObject( (T) obj, constructorArguments );
        }

        object ISerializer.CreateInstance( Type type, IArgumentsReader constructorArguments )
        {
            return this.DeserializeObject( constructorArguments );
        }

        void ISerializer.DeserializeFields( ref object obj, IArgumentsReader initializationArguments )
        {
        }

        object ISerializer.Convert( object value, Type targetType )
        {
            return value;
        }

        bool ISerializer.IsTwoPhase
        {
            get { return false; }
        }
    }

    /// <summary>
    /// Creates the serializers of a type.
    /// </summary>
    public interface ISerializerFactory
    {
        ISerializer CreateSerializer( Type objectType );
    }

    /// <summary>
    /// Gives the serializer factory of each type, or <c>null</c> for the types it does not know (the
    /// <see cref="NextProvider"/> is then asked).
    /// </summary>
    public interface ISerializerFactoryProvider
    {
        ISerializerFactory GetSerializerFactory( Type objectType );

        Type GetSurrogateType( Type objectType );

        ISerializerFactoryProvider NextProvider { get; }
    }

    /// <summary>
    /// Service of the weaver's project that puts the serializers of the types being woven (which have no
    /// serializer yet) in front of the formatter's provider chain.
    /// </summary>
    public interface IBuildTimeSerializerLocatorFactory : IService
    {
        ISerializerFactoryProvider Create( ISerializerFactoryProvider next );
    }

    /// <summary>
    /// Creates the instances that serializers need (passed along the provider chain).
    /// </summary>
    public class ActivatorProvider
    {
    }

    /// <summary>
    /// Called on objects around their serialization and deserialization.
    /// </summary>
    public interface ISerializationCallback
    {
        void OnSerializing();

        void OnDeserialized();
    }

    /// <summary>
    /// Type of the parameter of the constructor that serializers call to create an object without running its
    /// normal constructor.
    /// </summary>
    public sealed class PortableFormatterConstructorContext
    {
        private PortableFormatterConstructorContext()
        {
        }
    }

    /// <summary>
    /// Marks a type as serializable by the <see cref="PortableFormatter"/>: the weaver generates its serializer.
    /// </summary>
    [AttributeUsage( AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = false, Inherited = false )]
    public sealed class PSerializableAttribute : Attribute
    {
    }

    /// <summary>
    /// Excludes a field from the portable serialization of its type.
    /// </summary>
    [AttributeUsage( AttributeTargets.Field | AttributeTargets.Event, AllowMultiple = false, Inherited = false )]
    public sealed class PNonSerializedAttribute : Attribute
    {
    }

    /// <summary>
    /// Names the serializer of a type (a <see cref="ReferenceTypeSerializer"/> or a
    /// <see cref="ValueTypeSerializer{T}"/>; an open generic type for a generic type), or <c>null</c> for a type
    /// that has no portable serializer.
    /// </summary>
    [AttributeUsage( AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface, AllowMultiple = false, Inherited = false )]
    public sealed class SerializerAttribute : Attribute
    {
        public SerializerAttribute( Type serializerType )
        {
            this.SerializerType = serializerType;
        }

        public Type SerializerType { get; private set; }
    }

    /// <summary>
    /// Gives the serializer of a type that the code does not own (for instance a collection type), for the objects
    /// that the type or assembly bearing this attribute serializes.
    /// </summary>
    [AttributeUsage( AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Assembly, AllowMultiple = true, Inherited = false )]
    public sealed class ImportSerializerAttribute : Attribute
    {
        public ImportSerializerAttribute( Type objectType, Type serializerType )
        {
            this.ObjectType = objectType;
            this.SerializerType = serializerType;
        }

        public Type ObjectType { get; private set; }

        public Type SerializerType { get; private set; }
    }

    /// <summary>
    /// Error of the <see cref="PortableFormatter"/>.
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
    }
}
