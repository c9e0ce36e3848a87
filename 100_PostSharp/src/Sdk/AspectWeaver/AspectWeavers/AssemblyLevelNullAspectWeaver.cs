/*
 * Weaves the null aspect at assembly level. It is built with a shared default configuration and
 * switches off the runtime instance and runtime reflection object requirements. Each target gets
 * an instance whose only transformation is a null transformation carrying the aspect's display
 * name and dependencies.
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
    internal class AssemblyLevelNullAspectWeaver : AssemblyLevelAspectWeaver
    {
        /// <summary>
        /// Created once for the class, so every weaver object of this type shares the same default
        /// configuration attribute.
        /// </summary>
        private static readonly AspectConfigurationAttribute defaultConfigurationAttribute = new AspectConfigurationAttribute();

        public AssemblyLevelNullAspectWeaver() : base(defaultConfigurationAttribute)
        {           
        }

        protected override void Initialize()
        {
            base.Initialize();
            // Assigned after base.Initialize, so these values are the ones left in effect whatever
            // the base set.
            this.RequiresRuntimeInstance = false;
            this.RequiresRuntimeReflectionObject = false;
        }

        protected override AspectWeaverInstance CreateAspectWeaverInstance(AspectInstanceInfo aspectInstanceInfo)
        {
            // Each aspect instance gets its own nested instance object, which holds the target
            // element and dependencies used below.
            return new AssemblyLevelNullAspectWeaverInstance(this, aspectInstanceInfo);
        }

        private class
            AssemblyLevelNullAspectWeaverInstance : AssemblyLevelAspectWeaverInstance
        {
            public AssemblyLevelNullAspectWeaverInstance(AssemblyLevelAspectWeaver aspectWeaver, AspectInstanceInfo aspectInstanceInfo) : base(aspectWeaver, aspectInstanceInfo)
            {
            }

            public override void ProvideAspectTransformations(AspectWeaverTransformationAdder adder)
            {
                // Registers nothing but a null transformation on the target, passing this
                // instance's dependencies and the weaver's display name along with it.
                adder.AddNullTransformation(this.TargetElement, this.AspectWeaver.GetAspectDisplayName(), this.Dependencies);
            }
        }
    }
}
