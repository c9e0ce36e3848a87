/*
 * Registers a weaver plug-in for the serialization step that binds [PSerializable] to
 * PortableSerializerAspectWeaver. It also builds build-time serializer providers chained in front
 * of a given next provider, all sharing one activator provider.
 */
using System;
using System.Collections.Generic;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Serialization;

namespace PostSharp.Sdk.Serialization
{
    internal sealed class PortableSerializerPlugIn : AspectWeaverPlugIn, IBuildTimeSerializerLocatorFactory, IService
    {
        /// <summary>
        /// Static, so types added through any instance are seen by ContainsSerializableType on
        /// every instance in the process.
        /// </summary>
        private static readonly HashSet<Type> serializableTypes = new HashSet<Type>();
        private readonly ActivatorProvider activatorProvider = new();

        public PortableSerializerPlugIn()
            : base( TransformationStep.Serialization )
        {
        }

        protected override void Initialize()
        {
            this.BindAspectWeaver<PSerializableAttribute, PortableSerializerAspectWeaver>();
            base.Initialize();
        }

        ISerializerFactoryProvider IBuildTimeSerializerLocatorFactory.Create( ISerializerFactoryProvider next )
        {
            return new BuildTimeSerializerProvider( next, this, this.activatorProvider );
        }

        public bool ContainsSerializableType( Type type )
        {
            return serializableTypes.Contains( type );
        }

        public void AddSerializableType( Type type )
        {
            serializableTypes.Add( type );
        }
    }
}
