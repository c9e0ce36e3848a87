/*
 * Weaves field-level aspects that have no behavior of their own. Each aspect instance adds only a
 * null transformation on its field, carrying the aspect's display name and dependencies. A runtime
 * instance of the aspect is requested only if the aspect has at least one advice weaver.
 */
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Aspects.Configuration;

namespace PostSharp.Sdk.AspectWeaver.AspectWeavers
{
    /// <summary>
    /// Represents a weaver for aspects that are attached at the field level
    /// and have no aspect behavior implementation.
    /// </summary>
    internal class FieldLevelNullAspectWeaver : FieldLevelAspectWeaver
    {
        /// <summary>
        /// A single default configuration attribute is shared by every instance of this weaver.
        /// </summary>
        static private readonly AspectConfigurationAttribute
             defaultConfigurationAttribute = new AspectConfigurationAttribute();

        public FieldLevelNullAspectWeaver()
            : base(defaultConfigurationAttribute)
        {
        }

        /// <summary>
        /// Initializes the current aspect if necessary.
        /// </summary>
        protected override void Initialize()
        {
            base.Initialize();
            // Read after base initialization. With zero advice weavers, no runtime aspect instance
            // is requested.
            this.RequiresRuntimeInstance = this.AdviceWeavers.Count > 0;
        }

        protected override AspectWeaverInstance CreateAspectWeaverInstance(AspectInstanceInfo aspectInstanceInfo)
        {
            return new FieldLevelNullAspectWeaverInstance(this, aspectInstanceInfo);
        }

        class FieldLevelNullAspectWeaverInstance : FieldLevelAspectWeaverInstance
        {
            public FieldLevelNullAspectWeaverInstance(FieldLevelAspectWeaver aspectWeaver,
                AspectInstanceInfo aspectInstanceInfo)
                :
                base(aspectWeaver, aspectInstanceInfo)
            {
            }

            public override void ProvideAspectTransformations(AspectWeaverTransformationAdder adder)
            {
                // Adds a null transformation, so only the target, the display name and the
                // dependencies are recorded for this aspect.
                adder.AddNullTransformation(this.TargetElement, this.AspectWeaver.GetAspectDisplayName(), this.Dependencies);
            }
        }
    }
}
