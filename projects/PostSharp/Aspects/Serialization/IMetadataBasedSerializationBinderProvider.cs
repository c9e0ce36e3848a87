using System.Runtime.Serialization;
using PostSharp.Reflection;

namespace PostSharp.Aspects.Serialization
{
    /// <summary>
    /// Gives the binder that names the types of serialized aspects by their metadata index in the woven assembly.
    /// </summary>
    public interface IMetadataBasedSerializationBinderProvider
    {
        SerializationBinder GetSerializationBinder( IMetadataEmitter metadataEmitter );
    }
}
