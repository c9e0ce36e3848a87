using System;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using PostSharp.Extensibility;
using PostSharp.Reflection;

namespace PostSharp.Aspects.Serialization
{
    /// <summary>
    /// Stores aspects with the binary formatter of the runtime: the serializer of the aspects whose class is
    /// <see cref="SerializableAttribute">[Serializable]</see>, unless their configuration names another. At build time the
    /// types that the woven assembly can reference are written as metadata indexes (assembly name <c>&lt;md&gt;</c>, the
    /// index in hexadecimal, by the binder of the project's <see cref="IMetadataBasedSerializationBinderProvider"/>);
    /// at run time the woven assembly's <see cref="IMetadataDispenser"/> gives them back.
    /// </summary>
    public sealed class BinaryAspectSerializer : AspectSerializer
    {
        public override void Serialize( IAspect[] aspects, Stream stream, IMetadataEmitter metadataEmitter )
        {
            BinaryFormatter formatter = new BinaryFormatter();

            IMetadataBasedSerializationBinderProvider binderProvider =
                PostSharpEnvironment.CurrentProject?.GetService<IMetadataBasedSerializationBinderProvider>( false );

            if ( binderProvider != null && metadataEmitter != null )
            {
                formatter.Binder = binderProvider.GetSerializationBinder( metadataEmitter );
            }

            formatter.Serialize( stream, aspects );
        }

        public override IAspect[] Deserialize( Stream stream, IMetadataDispenser metadataDispenser )
        {
            BinaryFormatter formatter = new BinaryFormatter { Binder = new MetadataDispenserBinder( metadataDispenser ) };
            return (IAspect[]) formatter.Deserialize( stream );
        }

        /// <summary>
        /// Turns the metadata indexes written at build time back into types; other names bind as usual.
        /// </summary>
        private sealed class MetadataDispenserBinder : SerializationBinder
        {
            private readonly IMetadataDispenser metadataDispenser;

            public MetadataDispenserBinder( IMetadataDispenser metadataDispenser )
            {
                this.metadataDispenser = metadataDispenser;
            }

            public override Type BindToType( string assemblyName, string typeName )
            {
                if ( assemblyName != "<md>" )
                {
                    return null;
                }

                if ( this.metadataDispenser == null )
                {
                    throw new SerializationException( string.Format( CultureInfo.InvariantCulture, "The type of metadata index {0} has no metadata dispenser.", typeName ) );
                }

                return (Type) this.metadataDispenser.GetMetadata( int.Parse( typeName, NumberStyles.HexNumber, CultureInfo.InvariantCulture ) );
            }
        }
    }
}
