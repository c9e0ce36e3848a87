/*
 * Weaves a composition aspect onto classes. The weaver builds one shared
 * CompositionAspectTransformation in Initialize. Each aspect instance then reads its
 * configuration, turns the configured public interfaces into introduction specifications,
 * validates its target, and hands the shared transformation an instance carrying those
 * specifications. Initialize must run before ProvideAspectTransformations, which reads the
 * parent's transformation field. The interface list is filled in OnInitialized and read by both
 * Validate and ProvideAspectTransformations, so both depend on OnInitialized having run first.
 */
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Configuration;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;
using System;
using System.Collections.Generic;

namespace PostSharp.Sdk.AspectWeaver.AspectWeavers
{
    internal sealed class CompositionAspectWeaver : TypeLevelAspectWeaver
    {
        /// <summary>
        /// Static, so every weaver of this kind passes the same default configuration object to the
        /// base constructor.
        /// </summary>
        private static readonly CompositionAspectConfigurationAttribute defaultConfiguration = new CompositionAspectConfigurationAttribute();
        /// <summary>
        /// Set in Initialize and shared by every aspect instance of this weaver; it is null until
        /// then.
        /// </summary>
        private CompositionAspectTransformation transformation;

        /// <summary>
        /// Multicasting is limited to classes, and Validate also rejects type definitions whose
        /// class semantics bits are set.
        /// </summary>
        public CompositionAspectWeaver() : base(defaultConfiguration, MulticastTargets.Class)
        {
        }

        protected override void Initialize()
        {
            base.Initialize();

            this.transformation = new CompositionAspectTransformation(this);
            // Runs right after construction, so the shared transformation is configured before any
            // aspect instance creates transformation instances from it.
            this.ApplyWaivedEffects(this.transformation);

            // AddIfAbsent records the feature name once, no matter how many weavers of this kind
            // initialize.
            if (!this.ImplementationMetricsDisabled)
            {
                PostSharp.Sdk.User.Metrics.CompilerUsage.UsedFeatures.Set.AddIfAbsent("CompositionAspect");
            }
        }

        protected override AspectWeaverInstance CreateAspectWeaverInstance(AspectInstanceInfo aspectInstanceInfo)
        {
            return new AspectInstance(this, aspectInstanceInfo);
        }

        private class AspectInstance : TypeLevelAspectWeaverInstance 
        {
            private readonly CompositionAspectWeaver parent;
            private InterfaceOverrideAction overrideAction;
            private InterfaceOverrideAction parentOverrideAction;
            /// <summary>
            /// Holds one entry per configured type identity, in configuration order, and is copied
            /// to an array when handed to the transformation.
            /// </summary>
            private readonly List<IntroduceInterfaceSpecification> injectedInterfaces = new List<IntroduceInterfaceSpecification>();
            private bool nonSerializedImplementation;

            public AspectInstance(CompositionAspectWeaver aspectWeaver, AspectInstanceInfo aspectInstanceInfo)
                : base(aspectWeaver, aspectInstanceInfo)
            {
                this.parent = aspectWeaver;
            }

            protected override void OnInitialized()
            {
                base.OnInitialized();

                // Both override actions are read before PopulateInjectedInterfaces, because every
                // specification it builds captures them.
                this.overrideAction = this.GetConfigurationValue<CompositionAspectConfiguration, InterfaceOverrideAction>(
                    c => c.OverrideAction);
                this.parentOverrideAction = this.GetConfigurationValue<CompositionAspectConfiguration, InterfaceOverrideAction>(
                    c => c.AncestorOverrideAction);

                this.nonSerializedImplementation = this.GetConfigurationValue<CompositionAspectConfiguration, bool>(
                    c => c.NonSerializedImplementation);

                TypeIdentity[] typeIdentities = this.GetConfigurationObject<CompositionAspectConfiguration, TypeIdentity[]>(
                    c => c.PublicInterfaces);
                this.PopulateInjectedInterfaces(typeIdentities);
            }

            private void PopulateInjectedInterfaces(TypeIdentity[] typeIdentities)
            {
                ModuleDeclaration module = this.TargetElement.Module;

                // A null interface list leaves injectedInterfaces empty, so Validate has nothing
                // to check and the transformation gets an empty array.
                if (typeIdentities == null)
                    return;

                foreach (TypeIdentity typeIdentity in typeIdentities)
                {
                    IType iface;
                    // An identity holding a runtime Type is bound with options requiring a generic
                    // instance and an IType; otherwise it is looked up by name with default
                    // options.
                    if (typeIdentity.Type != null)
                    {
                        iface = (IType)module.FindType(typeIdentity.Type, BindingOptions.RequireGenericInstance | BindingOptions.RequireIType);
                    }
                    else
                    {
                        iface = (IType)module.FindType(typeIdentity.TypeName, BindingOptions.Default);
                    }
                    this.injectedInterfaces.Add(new IntroduceInterfaceSpecification(iface, this.overrideAction, this.parentOverrideAction));
                }
            }

            public override void ProvideAspectTransformations(AspectWeaverTransformationAdder adder)
            {
                // Each aspect instance gets its own transformation instance from the weaver-wide
                // transformation, along with the runtime reflection object field and the
                // non-serialized flag.
                AspectWeaverTransformationInstance transformationInstance = this.parent.transformation.CreateInstance(this,
                    this.injectedInterfaces.ToArray(), this.RuntimeReflectionObjectField, this.nonSerializedImplementation, GetWeavingSymbolAttributes());
                adder.Add(this.TargetElement, transformationInstance);
            }

            public override bool Validate()
            {
                if (!base.Validate())
                    return false;

                TypeDefDeclaration targetType = (TypeDefDeclaration)this.TargetElement;
                // In System.Reflection, non-zero ClassSemanticsMask bits mark an interface, so an
                // interface target is refused with LA0016.
                if ((targetType.Attributes & System.Reflection.TypeAttributes.ClassSemanticsMask) != 0)
                {
                    AspectWeaverMessageSource.Instance.Write(targetType, SeverityType.Error, "LA0016",
                        this.AspectWeaver.GetAspectDisplayName(), targetType.Name);
                    return false;
                }

                // Validation stops at the first configured type that is not an interface and
                // reports LA0037 with that type and the target.
                foreach (IntroduceInterfaceSpecification injectedInterface in this.injectedInterfaces)
                {
                    if (!injectedInterface.InterfaceType.IsInterface())
                    {
                        AspectWeaverMessageSource.Instance.Write(targetType, SeverityType.Error, "LA0037",
                            injectedInterface.InterfaceType, targetType);
                        return false;
                    }
                }

                return true;
            }
        }
    }
}
