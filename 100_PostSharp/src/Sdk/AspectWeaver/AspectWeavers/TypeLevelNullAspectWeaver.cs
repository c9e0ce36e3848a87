/*
 * Weaves the null aspect on types. It accepts classes, structs, enums, delegates and interfaces,
 * and is built with a shared default configuration. Initialize turns off the runtime instance and
 * runtime reflection object requirements. Each type target gets a nested instance whose sole
 * transformation is a null transformation carrying the aspect's display name and dependencies.
 */
using PostSharp.Aspects;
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
    internal class TypeLevelNullAspectWeaver : TypeLevelAspectWeaver
    {
        /// <summary>
        /// Static and readonly, so one attribute object is the default configuration for every
        /// weaver object of this class.
        /// </summary>
        private static readonly AspectConfigurationAttribute defaultConfigurationAttribute = new AspectConfigurationAttribute();

        /// <summary>
        /// The target flags cover classes, structs, enums, delegates and interfaces, so the null
        /// aspect can be applied to every one of these type kinds.
        /// </summary>
        public TypeLevelNullAspectWeaver()
            : base(defaultConfigurationAttribute, MulticastTargets.Class | MulticastTargets.Struct | MulticastTargets.Enum | MulticastTargets.Delegate | MulticastTargets.Interface)
        {
        }

        protected override void Initialize()
        {
            base.Initialize();
            this.RequiresRuntimeInstance = false;
            // Assigned after base.Initialize so both flags end up false regardless of the base
            // values.
            this.RequiresRuntimeReflectionObject = false;
        }

        protected override AspectWeaverInstance CreateAspectWeaverInstance(AspectInstanceInfo aspectInstanceInfo)
        {
            // The nested instance's base constructor casts the target reflection object to Type.
            return new TypeLevelNullAspectWeaverInstance(this, aspectInstanceInfo);
        }

        private class
            TypeLevelNullAspectWeaverInstance : TypeLevelAspectWeaverInstance
        {

            public TypeLevelNullAspectWeaverInstance(TypeLevelAspectWeaver aspectWeaver, AspectInstanceInfo aspectInstanceInfo) : base(aspectWeaver, aspectInstanceInfo)
            {
            }

            public override void ProvideAspectTransformations(AspectWeaverTransformationAdder adder)
            {
                // Adds only a null transformation to the type, passing along the display name and
                // this instance's dependencies.
                adder.AddNullTransformation(this.TargetElement, this.AspectWeaver.GetAspectDisplayName(), this.Dependencies);
            }
        }
    }
}
