/*
 * Weaves an aspect that adds a custom attribute to the declaration it targets. Initialize builds
 * one IntroduceCustomAttributeTransformation that all instances of this weaver share. Each aspect
 * instance reads an ObjectConstruction from its CustomAttributeIntroductionAspectConfiguration,
 * creates a transformation instance from it and registers that instance on its own target element.
 * Initialize must therefore run before any instance provides transformations.
 */
using System;
using PostSharp.Aspects.Configuration;
using PostSharp.Aspects.Serialization;
using PostSharp.Reflection;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.AspectWeaver.AspectWeavers
{
    internal class CustomAttributeIntroductionAspectWeaver : NullAspectWeaver
    {
        private IntroduceCustomAttributeTransformation transformation;

        public CustomAttributeIntroductionAspectWeaver()
        {
            // Set in the constructor, so the flag is already false before Initialize runs or any
            // aspect instance is created.
            this.RequiresRuntimeInstance = false;
        }

        protected override void Initialize()
        {
            base.Initialize();
            this.transformation = new IntroduceCustomAttributeTransformation( this );
            // The shared transformation goes to ApplyWaivedEffects right after it is created,
            // before any aspect instance can call CreateInstance on it.
            this.ApplyWaivedEffects( this.transformation );
        }

        protected override AspectWeaverInstance CreateAspectWeaverInstance( AspectInstanceInfo aspectInstanceInfo )
        {
            return new CustomAttributeIntroductionAspectWeaverInstance( this, aspectInstanceInfo );
        }

        #region AspectWeaverInstance

        private class CustomAttributeIntroductionAspectWeaverInstance : AspectWeaverInstance
        {
            private readonly CustomAttributeIntroductionAspectWeaver parent;

            public CustomAttributeIntroductionAspectWeaverInstance( CustomAttributeIntroductionAspectWeaver aspectWeaver,
                                                                    AspectInstanceInfo aspectInstanceInfo )
                : base( aspectWeaver, aspectInstanceInfo )
            {
                this.parent = aspectWeaver;
            }

            public override Type GetSerializerType()
            {
                // Returns null instead of a serializer type; the weaving below is driven by the
                // configuration's ObjectConstruction.
                return null;
            }

            public override bool Validate()
            {
                return true;
            }

            public override void ProvideAspectTransformations( AspectWeaverTransformationAdder adder )
            {
                // The selector picks ObjectConstruction out of the typed configuration, and the
                // transformation instance is built from that object.
                ObjectConstruction config = this.GetConfigurationObject<CustomAttributeIntroductionAspectConfiguration, ObjectConstruction>(
                    c => c.ObjectConstruction );

                AspectWeaverTransformationInstance instance = this.parent.transformation.CreateInstance( this, config );

                IMetadataDeclaration targetMetadataDeclaration = this.TargetElement;

                // The instance is attached to the target declaration itself, whatever its kind,
                // with no split into accessors as in the event and location weavers.
                adder.Add( targetMetadataDeclaration, instance );

            }
        }

        #endregion
    }
}
