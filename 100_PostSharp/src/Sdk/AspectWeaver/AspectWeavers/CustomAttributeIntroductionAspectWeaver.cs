/*
 * Weaves an aspect that introduces a custom attribute. The weaver builds one shared
 * IntroduceCustomAttributeTransformation in Initialize. Each aspect instance reads the
 * ObjectConstruction describing the attribute from its configuration and registers a
 * transformation instance on its target element. The weaver needs neither a runtime aspect
 * instance nor a runtime reflection object, and its instances skip validation and report no
 * serializer type.
 */
using PostSharp.Aspects.Configuration;
using PostSharp.Reflection;
using PostSharp.Sdk.AspectWeaver.Transformations;
using System;

#region using
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Extensibility;
using PostSharp.Reflection.Collections;
using PostSharp.Sdk;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Configuration;
using PostSharp.Sdk.Extensibility.Tasks;
#endregion

namespace PostSharp.Sdk.AspectWeaver.AspectWeavers
{
    internal class CustomAttributeIntroductionAspectWeaver : NullAspectWeaver
    {
        private IntroduceCustomAttributeTransformation transformation;

        public CustomAttributeIntroductionAspectWeaver()
        {
            // Both flags are set in the constructor, so they are already in place when Initialize
            // runs.
            this.RequiresRuntimeInstance = false;
            this.RequiresRuntimeReflectionObject = false;
        }

        protected override void Initialize()
        {
            base.Initialize();

            // Shared by every aspect instance; ProvideAspectTransformations dereferences it, so
            // Initialize must run first.
            this.transformation = new IntroduceCustomAttributeTransformation(this);
            this.ApplyWaivedEffects(this.transformation);

            if (!this.ImplementationMetricsDisabled)
            {
                PostSharp.Sdk.User.Metrics.CompilerUsage.UsedFeatures.Set.AddIfAbsent("CustomAttributeIntroductionAspect");
            }
        }

        protected override AspectWeaverInstance CreateAspectWeaverInstance(AspectInstanceInfo aspectInstanceInfo)
        {
            return new CustomAttributeIntroductionAspectWeaverInstance(this, aspectInstanceInfo);
        }

        private class CustomAttributeIntroductionAspectWeaverInstance : 
            #region Base classes
            AspectWeaverInstance
            #endregion
        {
            #region Fields
            private readonly CustomAttributeIntroductionAspectWeaver parent;
            #endregion

            #region Constructors
            public CustomAttributeIntroductionAspectWeaverInstance(CustomAttributeIntroductionAspectWeaver aspectWeaver, AspectInstanceInfo aspectInstanceInfo)
                : base(aspectWeaver, aspectInstanceInfo)
            {
                this.parent = aspectWeaver;
            }
            #endregion

            #region Methods

            #region Implementations for AspectWeaverInstance

            /// <summary>
            /// No serializer type is reported, in keeping with the weaver not requiring a runtime
            /// instance.
            /// </summary>
            public override Type GetSerializerType()
            {
                return null;
            }

            public override bool Validate()
            {
                // Always accepts; no per-instance checks are made here.
                return true;
            }

            public override void ProvideAspectTransformations(AspectWeaverTransformationAdder adder)
            {
                // The attribute's ObjectConstruction is read from the configuration each time
                // transformations are provided, not cached in a field.
                ObjectConstruction constructor = this.GetConfigurationObject<CustomAttributeIntroductionAspectConfiguration, ObjectConstruction>(
                    configuration => configuration.ObjectConstruction);

                AspectWeaverTransformationInstance transformationInstance = this.parent.transformation.CreateInstance(this,
                    constructor, GetWeavingSymbolAttributes());

                adder.Add(this.TargetElement, transformationInstance);
            }
            #endregion

            #endregion
        }
    }
}
