/*
 * Weaves the null aspect on locations. It is restricted to fields, return values, parameters and
 * properties, and built with a shared default configuration. Initialize drops the runtime instance
 * and runtime reflection object requirements. Each location target gets a nested instance that
 * adds only a null transformation with the aspect's display name and dependencies.
 */
using PostSharp.Aspects.Configuration;
using PostSharp.Extensibility;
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
    internal class LocationLevelNullAspectWeaver : LocationLevelAspectWeaver
    {
        /// <summary>
        /// A single default configuration attribute, created once and shared by every weaver object
        /// of this class.
        /// </summary>
        private static readonly
            AspectConfigurationAttribute defaultConfigurationAttribute = new AspectConfigurationAttribute();

        /// <summary>
        /// The four multicast targets match the four location kinds handled by
        /// LocationLevelAspectWeaverInstance.Validate: field, property, parameter and return value.
        /// </summary>
        public LocationLevelNullAspectWeaver()
            : base(defaultConfigurationAttribute,
            MulticastTargets.Field | MulticastTargets.ReturnValue | MulticastTargets.Parameter | MulticastTargets.Property)
        {
        }

        protected override void Initialize()
        {
            base.Initialize();
            this.RequiresRuntimeInstance = false;
            // Set after base.Initialize, so both flags are false once initialization completes,
            // whatever the base assigned.
            this.RequiresRuntimeReflectionObject = false;
        }

        protected override AspectWeaverInstance CreateAspectWeaverInstance(AspectInstanceInfo aspectInstanceInfo)
        {
            // The nested instance's base constructor converts the target into a LocationInfo.
            return new LocationLevelNullAspectWeaverInstance(this, aspectInstanceInfo);
        }

        private class
            LocationLevelNullAspectWeaverInstance : LocationLevelAspectWeaverInstance
        {
            public LocationLevelNullAspectWeaverInstance(LocationLevelAspectWeaver aspectWeaver,
                                                        AspectInstanceInfo aspectInstanceInfo) : base(aspectWeaver, aspectInstanceInfo)
            {
            }

            public override void ProvideAspectTransformations(AspectWeaverTransformationAdder adder)
            {
                // A null transformation is all this weaver contributes, together with the
                // instance's dependencies.
                adder.AddNullTransformation(this.TargetElement, this.AspectWeaver.GetAspectDisplayName(), this.Dependencies);
            }
        }
    }
}
