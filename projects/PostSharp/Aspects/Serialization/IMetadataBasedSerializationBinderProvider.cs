using System.Runtime.Serialization;
using PostSharp.Extensibility;
using PostSharp.Reflection;

namespace PostSharp.Aspects.Serialization
{
    /// <summary>
    /// Gives the binder that names the types of serialized aspects by their metadata index in the woven assembly (a
    /// service of the weaver's project, asked by <see cref="BinaryAspectSerializer"/>).
    /// </summary>
    public interface IMetadataBasedSerializationBinderProvider : IService
    {
        SerializationBinder GetSerializationBinder( IMetadataEmitter metadataEmitter );
    }
}
