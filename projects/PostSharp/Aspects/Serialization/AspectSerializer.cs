using System;
using System.IO;
using PostSharp.Reflection;

namespace PostSharp.Aspects.Serialization
{
    /// <summary>
    /// Base class of the serializers that store, at build time, the aspects of an assembly into a managed resource of
    /// the woven assembly, and read them back at run time.
    /// </summary>
    public abstract class AspectSerializer
    {
        public abstract void Serialize( IAspect[] aspects, Stream stream, IMetadataEmitter metadataEmitter );

        public abstract IAspect[] Deserialize( Stream stream, IMetadataDispenser metadataDispenser );
    }

    /// <summary>
    /// Serializer that does not serialize: the weaver emits code that constructs the aspects (from the custom
    /// attribute that declares them) when the woven assembly starts.
    /// </summary>
    public sealed class MsilAspectSerializer : AspectSerializer
    {
        public override void Serialize( IAspect[] aspects, Stream stream, IMetadataEmitter metadataEmitter )
        {
            throw new NotSupportedException( "Aspects with the MSIL serializer are constructed by code, not serialized." );
        }

        public override IAspect[] Deserialize( Stream stream, IMetadataDispenser metadataDispenser )
        {
            throw new NotSupportedException( "Aspects with the MSIL serializer are constructed by code, not deserialized." );
        }
    }

    /// <summary>
    /// Values of an aspect stored by name (see <see cref="IStateBagSerializable"/>).
    /// </summary>
    [Obsolete]
    public sealed class StateBag
    {
    }
}
