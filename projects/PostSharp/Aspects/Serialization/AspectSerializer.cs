using System;
using System.IO;
using System.Reflection;
using PostSharp.Reflection;

namespace PostSharp.Aspects.Serialization
{
    /// <summary>
    /// Base class of the ways the weaver stores aspects in the woven assembly (see
    /// <c>AspectConfiguration.SerializerType</c>): at build time the aspects are serialized into a managed resource,
    /// which the woven code deserializes when the assembly is used.
    /// </summary>
    public abstract class AspectSerializer
    {
        /// <summary>
        /// Serializes aspects into a stream; reflection objects are written as indexes of <paramref name="metadataEmitter"/>.
        /// </summary>
        public abstract void Serialize( IAspect[] aspects, Stream stream, IMetadataEmitter metadataEmitter );

        /// <summary>
        /// Deserializes the aspects of a stream; indexes of reflection objects are read from <paramref name="metadataDispenser"/>.
        /// </summary>
        public abstract IAspect[] Deserialize( Stream stream, IMetadataDispenser metadataDispenser );

        /// <summary>
        /// Deserializes the aspects of a managed resource of an assembly (the call that woven code makes).
        /// </summary>
        public IAspect[] Deserialize( Assembly assembly, string resourceName, IMetadataDispenser metadataDispenser )
        {
            using ( Stream stream = assembly.GetManifestResourceStream( resourceName ) )
            {
                if ( stream == null )
                {
                    throw new ArgumentException( string.Format( "The assembly {0} has no resource {1}.", assembly, resourceName ), nameof(resourceName) );
                }

                return this.Deserialize( stream, metadataDispenser );
            }
        }
    }

    /// <summary>
    /// Stores aspects as code: woven code builds each aspect by calling its constructor and setting its properties,
    /// with the values of the custom attribute, instead of deserializing it. Nothing is serialized.
    /// </summary>
    public sealed class MsilAspectSerializer : AspectSerializer
    {
        public override void Serialize( IAspect[] aspects, Stream stream, IMetadataEmitter metadataEmitter )
            => throw new NotSupportedException( "Aspects stored as code are not serialized." );

        public override IAspect[] Deserialize( Stream stream, IMetadataDispenser metadataDispenser )
            => throw new NotSupportedException( "Aspects stored as code are not deserialized." );
    }
}
