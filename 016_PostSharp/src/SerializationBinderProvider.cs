/*
 * Supplies a serialization binder built over the given metadata emitter; each call returns a new
 * MetadataSerializationBinder.
 */
using System.Runtime.Serialization;
using PostSharp.Aspects.Serialization;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Serialization;

sealed class SerializationBinderProvider : IMetadataBasedSerializationBinderProvider, IService
{
    public SerializationBinder GetSerializationBinder( IMetadataEmitter metadataEmitter )
    {
        return new MetadataSerializationBinder( metadataEmitter );
    }
}
