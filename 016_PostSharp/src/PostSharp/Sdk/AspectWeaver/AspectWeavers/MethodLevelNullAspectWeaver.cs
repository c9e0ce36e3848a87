/*
 * Weaves method-level aspects on methods and instance or static constructors without changing
 * their code. Each aspect instance contributes only a null transformation that carries its
 * dependencies, so dependency checks still see the aspect. The weaver asks for a runtime aspect
 * instance only when advice weavers are registered.
 */
using PostSharp.Aspects.Configuration;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.CodeWeaver;

namespace PostSharp.Sdk.AspectWeaver.AspectWeavers
{
    internal class MethodLevelNullAspectWeaver : MethodLevelAspectWeaver
    {
        public MethodLevelNullAspectWeaver( )
            : base( defaultConfigurationAttribute, MulticastTargets.Method | MulticastTargets.InstanceConstructor | MulticastTargets.StaticConstructor )
        {

        }

        protected override void Initialize()
        {

            base.Initialize();
            // This reads AdviceWeavers only after base.Initialize has run. With zero advice
            // weavers, no runtime instance is required.
            this.RequiresRuntimeInstance = this.AdviceWeavers.Count > 0;

        
        }

        /// <summary>
        /// A static field initializer, so it is already set when the constructor passes it to the
        /// base constructor.
        /// </summary>
        private static readonly AspectConfigurationAttribute defaultConfigurationAttribute = new AspectConfigurationAttribute( );


        protected override AspectWeaverInstance CreateAspectWeaverInstance(AspectInstanceInfo aspectInstanceInfo)
        {
            return new MethodLevelNullAspectWeaverInstance(this, aspectInstanceInfo);

        }

        private class MethodLevelNullAspectWeaverInstance : MethodLevelAspectWeaverInstance
        {
            public MethodLevelNullAspectWeaverInstance(MethodLevelAspectWeaver aspectWeaver, AspectInstanceInfo aspectInstanceInfo)
                : base(aspectWeaver, aspectInstanceInfo)
            {
            }

            public override void ProvideAspectTransformations(AspectWeaverTransformationAdder adder)
            {
                // Add a transformation that will never be applied, but is present to track aspect dependencies.
                adder.AddNullTransformation(this.TargetElement, this.AspectWeaver.GetAspectDisplayName(), this.Dependencies);
            }
        }
    }


}
