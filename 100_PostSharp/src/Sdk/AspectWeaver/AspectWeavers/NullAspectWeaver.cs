/*
 * Weaver that accepts every multicast target and adds only a null transformation for each aspect
 * instance, carrying the aspect's display name and dependencies. Initialize clears both the
 * runtime aspect instance requirement and the runtime reflection object requirement.
 */
using PostSharp.Aspects.Configuration;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.CodeWeaver;
using PostSharp.Sdk.Extensibility.Assemblies;
using PostSharp.Sdk.Extensibility.Licensing;

namespace PostSharp.Sdk.AspectWeaver.AspectWeavers
{
    /// <summary>
    /// Reflection objects use ReflectionObjectBuilder.Dynamic, and MulticastTargets.All makes any
    /// element a valid target.
    /// </summary>
    internal class NullAspectWeaver : AspectWeaver
    {
        static readonly AspectConfigurationAttribute defaultConfigurationAttribute = new AspectConfigurationAttribute();

        public NullAspectWeaver()
            : base( defaultConfigurationAttribute, ReflectionObjectBuilder.Dynamic, MulticastTargets.All )
        { }

        protected override AspectWeaverInstance CreateAspectWeaverInstance( AspectInstanceInfo aspectInstanceInfo )
        {
            return new NullAspectWeaverInstance( this, aspectInstanceInfo );
        }

        protected override void Initialize()
        {
            base.Initialize();
            // Both flags are cleared after base initialization, so neither a runtime aspect
            // instance nor a runtime reflection object is required for this weaver.
            this.RequiresRuntimeInstance = false;
            this.RequiresRuntimeReflectionObject = false;

        }

        private class NullAspectWeaverInstance : AspectWeaverInstance
        {
            public NullAspectWeaverInstance( AspectWeaver aspectWeaver, AspectInstanceInfo aspectInstanceInfo ) : base( aspectWeaver, aspectInstanceInfo ) { }

            public override void ProvideAspectTransformations( AspectWeaverTransformationAdder adder )
            {
                // Passing Dependencies keeps the aspect instance's dependencies attached to the
                // null transformation.
                adder.AddNullTransformation(this.TargetElement, this.AspectWeaver.GetAspectDisplayName(), this.Dependencies );
            }
        }
    }
}
