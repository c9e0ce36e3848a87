/*
 * Weaves composition aspects on classes. Each aspect instance reads its configuration, resolves
 * the protected and then the public interfaces it lists in the target's module, and keeps one
 * InterfaceIntroduction per interface. Validate rejects interface targets and any composed type
 * that is not an interface, then requests an instance-credentials method on the target. When
 * transformations are requested, the whole list goes to one CompositionWeavingHelper that
 * Initialize builds for the weaver and every instance shares, so Initialize must have run before
 * any instance provides transformations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PostSharp.Sdk.AspectWeaver.AspectWeavers;
using PostSharp.Aspects.Configuration;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.Collections;
using PostSharp.Extensibility;
using System.Reflection;
using PostSharp.Sdk.Extensibility.Tasks;
using PostSharp.Aspects.Internals;
using PostSharp.Sdk.Extensibility.Compilers;
using PostSharp.Aspects.Advices;
using PostSharp.Sdk.User.Metrics;
using PostSharp.Aspects;

sealed class CompositionAspectWeaver : TypeLevelAspectWeaver
{
    private static readonly CompositionAspectConfigurationAttribute defaultConfiguration = new CompositionAspectConfigurationAttribute();

    /// <summary>
    /// Null until Initialize runs; afterwards it is read by every CompositionAspectWeaverInstance.
    /// </summary>
    private CompositionWeavingHelper compositionImplementation;

    public CompositionAspectWeaver() : base(defaultConfiguration, MulticastTargets.Class)
    {
    }

    protected override void Initialize()
    {
        base.Initialize();
        // Created after base.Initialize and before ApplyWaivedEffects, which takes the helper as
        // its argument.
        this.compositionImplementation = new CompositionWeavingHelper(this);

        // Apply effects that cannot be composed.
        this.ApplyWaivedEffects(this.compositionImplementation);

        // Update metrics
        if (!this.IsPostSharpCreate())
            UsedFeatures.Set.AddIfAbsent("CompositionAspect");
    }

    protected override AspectWeaverInstance CreateAspectWeaverInstance(AspectInstanceInfo aspectInstanceInfo)
    {
        return new CompositionAspectWeaverInstance(this, aspectInstanceInfo);
    }

    private class CompositionAspectWeaverInstance : TypeLevelAspectWeaverInstance
    {
        private readonly CompositionAspectWeaver aspectWeaver;
        private readonly InterfaceOverrideAction overrideAction;
        private readonly InterfaceOverrideAction ancestorOverrideAction;
        private readonly bool nonSerializedImplementation;
        private readonly bool generateAccessor;
        private readonly List<InterfaceIntroduction> compositions = new List<InterfaceIntroduction>();

        public CompositionAspectWeaverInstance(CompositionAspectWeaver aspectWeaver, AspectInstanceInfo aspectInstanceInfo)
            : base(aspectWeaver, aspectInstanceInfo)
        {
            this.aspectWeaver = aspectWeaver;

            // The four settings are read here first because AddCompositionRequest below copies the
            // override actions and accessor flag into each introduction.
            this.overrideAction = this.GetConfigurationValue<CompositionAspectConfiguration, InterfaceOverrideAction>(c => c.OverrideAction);
            this.ancestorOverrideAction = this.GetConfigurationValue<CompositionAspectConfiguration, InterfaceOverrideAction>(c => c.AncestorOverrideAction);
            this.nonSerializedImplementation = this.GetConfigurationValue<CompositionAspectConfiguration, bool>(c => c.NonSerializedImplementation);
            this.generateAccessor = this.GetConfigurationValue<CompositionAspectConfiguration, bool>(c => c.GenerateImplementationAccessor);

            TypeIdentity[] protectedInterfaces = this.GetConfigurationObject<CompositionAspectConfiguration, TypeIdentity[]>( c => c.ProtectedInterfaces );
            TypeIdentity[] publicInterfaces = this.GetConfigurationObject<CompositionAspectConfiguration, TypeIdentity[]>( c => c.PublicInterfaces );

            // Protected interfaces are added first, so they come before the public ones in the
            // compositions list; each entry carries the protect flag of its request.
            this.AddCompositionRequest( protectedInterfaces, true );
            this.AddCompositionRequest( publicInterfaces, false );
        }

        private void AddCompositionRequest( TypeIdentity[] interfaceIdentities, bool protect )
        {
            ModuleDeclaration module = TargetElement.Module;

            // A null list adds nothing, and neither does an empty array.
            if (interfaceIdentities == null) return;

            foreach( TypeIdentity interfaceIdentity in interfaceIdentities)
            {
                IType namedType;

                // An identity holding a Type is bound with options requiring a generic instance
                // and an IType; otherwise it is looked up by type name with default options.
                if (interfaceIdentity.Type != null)
                {
                    namedType = (IType) module.FindType(interfaceIdentity.Type,
                                                BindingOptions.RequireGenericInstance | BindingOptions.RequireIType);
                }
                else
                {
                    namedType = (IType) module.FindType(interfaceIdentity.TypeName, BindingOptions.Default);
                }

                // Every interface from this aspect instance gets the same override actions and
                // accessor flag; duplicate identities are not filtered and give separate entries.
                this.compositions.Add(new InterfaceIntroduction(namedType, protect,
                                                             this.overrideAction, this.ancestorOverrideAction, this.generateAccessor));
            }
        }

        public override void ProvideAspectTransformations(AspectWeaverTransformationAdder adder)
        {
            // The list is copied to an array and passed to the shared helper, which returns one
            // transformation covering all interfaces of this instance.
            AspectWeaverTransformationInstance transformationInstance 
                = this.aspectWeaver.compositionImplementation.CreateTransformation(this, this.compositions.ToArray(), this.RuntimeReflectionObjectField, this.nonSerializedImplementation, this.GetWeavingSymbolAttributes());
            adder.Add( this.TargetElement, transformationInstance );
        }

        public override bool Validate()
        {
            if (!base.Validate()) return false;
            TypeDefDeclaration targetType = (TypeDefDeclaration) this.TargetElement;

            // ClassSemanticsMask isolates the Interface flag, so a nonzero value means the target
            // is an interface, which is reported as an error.
            if ((targetType.Attributes & TypeAttributes.ClassSemanticsMask) != 0)
            {
                SdkMessages.Messages.Write(targetType, SeverityType.Error,
                                                        "LA0016", this.AspectWeaver.GetAspectDisplayName(), targetType.Name);
                return false;
            }

            // Stops at the first introduced type not classified as an interface and fails; later
            // entries are not checked.
            foreach (InterfaceIntroduction request in this.compositions)
            {
                if (!request.InterfaceType.BelongsToClassification(TypeClassifications.Interface))
                {
                    SdkMessages.Messages.Write(targetType, SeverityType.Error,
                                                            "LA0037", request.InterfaceType, targetType);
                    return false;
                }
            }

            // Reached only when every check passed, so only validated targets request the
            // credentials method.
            this.AspectWeaver.AspectWeaverTask.InstanceCredentialsManager.RequestGetInstanceCredentialsMethod(targetType);

            return true;
        }
    }
}
