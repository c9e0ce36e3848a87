using System.IO;
using PostSharp.Reflection;
using PostSharp.Serialization;

namespace PostSharp.Aspects.Serialization
{
    /// <summary>
    /// Stores aspects with the <see cref="PortableFormatter"/>: the serializer of the aspects whose class is
    /// <see cref="PSerializableAttribute">[PSerializable]</see> or names its <see cref="SerializerAttribute">[Serializer]</see>,
    /// unless their configuration names another. At build time the types and members of the woven assembly are written
    /// as indexes of the metadata emitter; at run time the woven assembly's <see cref="IMetadataDispenser"/> gives them back.
    /// </summary>
    public sealed class PortableAspectSerializer : AspectSerializer
    {
        public override void Serialize( IAspect[] aspects, Stream stream, IMetadataEmitter metadataEmitter )
        {
            new PortableFormatter { MetadataEmitter = metadataEmitter }.Serialize( aspects, stream );
        }

        public override IAspect[] Deserialize( Stream stream, IMetadataDispenser metadataDispenser )
        {
            return (IAspect[]) new PortableFormatter { MetadataDispenser = metadataDispenser }.Deserialize( stream );
        }
    }
}
