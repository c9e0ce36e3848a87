/*
 * Weaves the null aspect on fields. It is created with a shared default configuration, and
 * Initialize turns off the need for a runtime instance and a runtime reflection object. Every
 * field target gets a nested instance whose sole transformation is a null transformation with the
 * aspect's display name and dependencies.
 */
using PostSharp.Aspects.Configuration;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.AspectWeaver.AspectWeavers
{
    /// <summary>
    /// Aspect weaver for the <see cref="NullAspect"/>, which actually does NOTHING: it
    /// only checks that the <see cref="NullAspect"/> can be weaved.
    /// </summary>
    /// <seealso cref="NullAspect"/>
    /// <seealso cref="NullTransformation"/>
    internal class FieldLevelNullAspectWeaver : FieldLevelAspectWeaver
    {
        /// <summary>
        /// Static and readonly, so a single attribute object is shared as the default configuration
        /// across all instances.
        /// </summary>
        private static readonly AspectConfigurationAttribute defaultConfigurationAttribute = new AspectConfigurationAttribute();

        public FieldLevelNullAspectWeaver() : base( defaultConfigurationAttribute)
        {
        }

        protected override void Initialize()
        {
            base.Initialize();
            this.RequiresRuntimeInstance = false;
            // Placed after base.Initialize so these two flags end up false regardless of what the
            // base set.
            this.RequiresRuntimeReflectionObject = false;
        }

        protected override AspectWeaverInstance CreateAspectWeaverInstance(AspectInstanceInfo aspectInstanceInfo)
        {
            // Returns the private nested instance, which adds only the null transformation.
            return new FieldLevelNullAspectWeaverInstance(this, aspectInstanceInfo);
        }

        private class
            FieldLevelNullAspectWeaverInstance : FieldLevelAspectWeaverInstance
        {
            public FieldLevelNullAspectWeaverInstance(FieldLevelAspectWeaver aspectWeaver, AspectInstanceInfo aspectInstanceInfo) : base(aspectWeaver, aspectInstanceInfo)
            {
            }

            public override void ProvideAspectTransformations(AspectWeaverTransformationAdder adder)
            {
                // Registers only a null transformation on the field, carrying the weaver's display
                // name and this instance's dependencies.
                adder.AddNullTransformation(this.TargetElement, this.AspectWeaver.GetAspectDisplayName(), this.Dependencies);
            }
        }
    }
}
