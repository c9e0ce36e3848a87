using PostSharp.Extensibility;

using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Aspects.Configuration;

namespace PostSharp.Sdk.AspectWeaver.AspectWeavers
{
    /// <summary>
    /// Aspect weaver that does nothing. This weaver is used by all aspects for which
    /// no well-known weaver can be found.
    /// </summary>
    /// <seealso cref="IAspect"/>
    internal class NullAspectWeaver : AspectWeaver
    {
        /// <summary>
        /// Plain default configuration shared by all instances; the weaver accepts every kind of
        /// target.
        /// </summary>
        private static readonly AspectConfigurationAttribute defaultConfigurationAttribute =
            new AspectConfigurationAttribute();

        public NullAspectWeaver()
            : base(defaultConfigurationAttribute, ReflectionObjectBuilder.Dynamic, MulticastTargets.All)
        {
        }

        protected override AspectWeaverInstance CreateAspectWeaverInstance(AspectInstanceInfo aspectInstanceInfo)
        {
            return new NullAspectWeaverInstance(this, aspectInstanceInfo);
        }


        /// <summary>
        /// Overriden to check whether the current aspect weaver should provide the runtime instance
        /// of the aspect.
        /// </summary>
        protected override void Initialize()
        {
            base.Initialize();

            // A runtime aspect instance is needed only when advice weavers exist; with none,
            // nothing at runtime would use it.
            this.RequiresRuntimeInstance = this.AdviceWeavers.Count > 0;
        }

        #region Nested type: NullAspectWeaverInstance

        /// <summary>
        /// Instance that changes no code and only registers a null transformation for its target.
        /// </summary>
        private class NullAspectWeaverInstance : AspectWeaverInstance
        {
            public NullAspectWeaverInstance(AspectWeaver aspectWeaver, AspectInstanceInfo aspectInstanceInfo)
                : base(aspectWeaver, aspectInstanceInfo)
            {
            }

            /// <summary>
            /// Registers the <see cref="NullTransformation"/> transformation for this element.
            /// </summary>
            /// <param name="adder">A list to which transformations should be added.</param>
            public override void ProvideAspectTransformations(AspectWeaverTransformationAdder adder)
            {
                // Register the null aspects weavers so that they report missing dependencies.
                adder.AddNullTransformation( this.TargetElement, this.AspectWeaver.GetAspectDisplayName(), Dependencies );
            }
        }

        #endregion
    }
}
