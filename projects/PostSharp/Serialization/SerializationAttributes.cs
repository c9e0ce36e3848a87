using System;

namespace PostSharp.Serialization
{
    /// <summary>
    /// Makes a type serializable by the <see cref="PortableFormatter"/>: the weaver generates a nested
    /// <c>Serializer</c> class (a <see cref="ReferenceTypeSerializer"/> or <see cref="ValueTypeSerializer{T}"/>) that
    /// writes and reads its fields, except those marked <see cref="PNonSerializedAttribute"/>.
    /// </summary>
    [AttributeUsage( AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = false, Inherited = false )]
    public sealed class PSerializableAttribute : Attribute, PostSharp.Aspects.IAspect
    {
    }

    /// <summary>
    /// Excludes a field from serialization by the <see cref="PortableFormatter"/>.
    /// </summary>
    [AttributeUsage( AttributeTargets.Field, AllowMultiple = false, Inherited = false )]
    public sealed class PNonSerializedAttribute : Attribute
    {
    }

    /// <summary>
    /// Gives the serializer (a type derived from <see cref="ReferenceTypeSerializer"/> or
    /// <see cref="ValueTypeSerializer{T}"/>) that the <see cref="PortableFormatter"/> uses for the type carrying the
    /// attribute; <c>null</c> means the type is not serialized by the portable formatter.
    /// </summary>
    [AttributeUsage( AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = false, Inherited = false )]
    public sealed class SerializerAttribute : Attribute
    {
        public SerializerAttribute( Type serializerType )
        {
            this.SerializerType = serializerType;
        }

        public Type SerializerType { get; }
    }

    /// <summary>
    /// Gives, on a serializable type or its assembly, the serializer of a type that cannot carry a
    /// <see cref="SerializerAttribute"/> itself (for instance a type of another library). Generic type definitions
    /// pair with generic serializer definitions.
    /// </summary>
    [AttributeUsage( AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = true, Inherited = false )]
    public sealed class ImportSerializerAttribute : Attribute
    {
        public ImportSerializerAttribute( Type objectType, Type serializerType )
        {
            this.ObjectType = objectType;
            this.SerializerType = serializerType;
        }

        public Type ObjectType { get; }

        public Type SerializerType { get; }
    }
}
