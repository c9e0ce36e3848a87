/*
 * Weaves composition aspects, which add interfaces to a class. The weaver builds one
 * CompositionAspectTransformation in Initialize and shares it with every AspectInstance it
 * creates. Each instance reads its configuration once in its constructor and turns the protected
 * and public interface lists into IntroduceInterfaceSpecification entries. Validate rejects
 * interface targets and non-interface entries, then requests a GetInstanceCredentials method on
 * the target. ProvideAspectTransformations hands the collected entries to the shared
 * transformation for the target type. Initialize must run before any instance provides
 * transformations, because the transformation field stays null until then.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;
using PostSharp.Aspects.Configuration;
using PostSharp.Sdk.CodeWeaver;
using PostSharp.Sdk.CodeModel.Helpers;

namespace PostSharp.Sdk.AspectWeaver.AspectWeavers
{
    /// <summary>
    /// Weaver for the composition aspect.
    /// </summary>
    /// <seealso cref="CompositionAspect"/>
    internal sealed class CompositionAspectWeaver : TypeLevelAspectWeaver
    {
        /// <summary>
        /// Static, so every CompositionAspectWeaver passes the same default configuration object to
        /// the base constructor.
        /// </summary>
        private static readonly CompositionAspectConfigurationAttribute defaultConfiguration =
            new CompositionAspectConfigurationAttribute();


        /// <summary>
        /// Assigned once in Initialize and read by every AspectInstance through its parent field.
        /// </summary>
        private CompositionAspectTransformation transformation;

        #region Constructors

        /// <summary>
        /// Restricts valid targets to MulticastTargets.Class.
        /// </summary>
        public CompositionAspectWeaver()
            : base(
                defaultConfiguration,
                MulticastTargets.Class)
        {
        }

        #endregion

        protected override void Initialize()
        {
            base.Initialize();

            // The transformation is created after base.Initialize and then passed to the inherited
            // ApplyWaivedEffects.
            this.transformation = new CompositionAspectTransformation(this);
            this.ApplyWaivedEffects( this.transformation );
        }

        #region TypeLevelAspectWeaver Members

        protected override AspectWeaverInstance CreateAspectWeaverInstance(AspectInstanceInfo aspectInstanceInfo)
        {
            return new AspectInstance(this, aspectInstanceInfo);
        }

        #endregion

        #region Nested type: AspectInstance

        /// <summary>
        /// Holds the state of one aspect application: configuration values and the interfaces to
        /// inject, all read once at construction.
        /// </summary>
        private class AspectInstance : TypeLevelAspectWeaverInstance
        {
            /// <summary>
            /// Filled only by the constructor, with protected interfaces first and public ones
            /// after. ProvideAspectTransformations copies it to an array.
            /// </summary>
            private readonly List<IntroduceInterfaceSpecification> injectedInterfaces =
                new List<IntroduceInterfaceSpecification>();

            /// <summary>
            /// Both override actions are copied into every specification built below, so all
            /// interfaces of one aspect share the same conflict handling.
            /// </summary>
            private readonly InterfaceOverrideAction overrideAction;
            private readonly InterfaceOverrideAction parentOverrideAction;
            private readonly bool nonSerializedImplementation;
            private readonly bool generateImplementationAccessor;

            private readonly CompositionAspectWeaver parent;

            public AspectInstance( CompositionAspectWeaver aspectWeaver, AspectInstanceInfo aspectInstanceInfo )
                : base( aspectWeaver, aspectInstanceInfo )
            {
                this.parent = aspectWeaver;

                // These values must be read before PopulateInjectedInterfaces runs, because it
                // copies overrideAction, parentOverrideAction and generateImplementationAccessor
                // into each specification. Reading them later would leave those fields at their
                // default values.
                this.overrideAction = this.GetConfigurationValue<CompositionAspectConfiguration, InterfaceOverrideAction>(
                    c => c.OverrideAction );

                this.parentOverrideAction =
                    this.GetConfigurationValue<CompositionAspectConfiguration, InterfaceOverrideAction>(
                        c => c.AncestorOverrideAction );

                this.nonSerializedImplementation =
                    this.GetConfigurationValue<CompositionAspectConfiguration, bool>(
                        c => c.NonSerializedImplementation );

                this.generateImplementationAccessor =
                    this.GetConfigurationValue<CompositionAspectConfiguration, bool>(
                        c => c.GenerateImplementationAccessor );

                // Get the interfaces.
                TypeIdentity[] protectedImplementedInterfaces = this.GetConfigurationObject<CompositionAspectConfiguration, TypeIdentity[]>(
                    c => c.ProtectedInterfaces );
                TypeIdentity[] publicImplementedInterfaces = this.GetConfigurationObject<CompositionAspectConfiguration, TypeIdentity[]>(
                    c => c.PublicInterfaces );

                // Protected interfaces are added first, so their specifications come first in the
                // list and in the array passed to the transformation.
                this.PopulateInjectedInterfaces( protectedImplementedInterfaces, true );
                this.PopulateInjectedInterfaces( publicImplementedInterfaces, false );
                
            }

            /// <summary>
            /// A null array adds nothing. Each identity is resolved from its runtime Type when
            /// present, bound as a generic instance IType in the target module. Otherwise it is
            /// resolved by TypeName through the module cache.
            /// </summary>
            private void PopulateInjectedInterfaces( TypeIdentity[] typeIdentities, bool isProtected )
            {
                ModuleDeclaration module = this.TargetElement.Module;
                if (typeIdentities != null)
                {
                    foreach (TypeIdentity typeIdentity in typeIdentities)
                    {
                        IType interfaceType;
                        if (typeIdentity.Type != null)
                            interfaceType = (IType)module.FindType( typeIdentity.Type, BindingOptions.RequireGenericInstance | BindingOptions.RequireIType );
                        else
                            interfaceType = (IType)module.Cache.GetType( typeIdentity.TypeName );

                        // isProtected is the only value that varies per call; the other options
                        // come from the aspect configuration.
                        this.injectedInterfaces.Add(new IntroduceInterfaceSpecification(interfaceType, isProtected, this.overrideAction, this.parentOverrideAction, this.generateImplementationAccessor));
                    }
                }
            }

            /// <summary>
            /// Creates one transformation instance for the whole aspect and registers it on the
            /// target type. The instance carries every injected interface, the runtime reflection
            /// object field, and the non-serialized flag.
            /// </summary>
            public override void ProvideAspectTransformations(AspectWeaverTransformationAdder adder)
            {
                AspectWeaverTransformationInstance transformationInstance
                    = this.parent.transformation.CreateInstance(
                        this,
                        this.injectedInterfaces.ToArray(),
                        this.RuntimeReflectionObjectField, this.nonSerializedImplementation );

                adder.Add( this.TargetElement, transformationInstance );
            }

            #region Overrides of AspectWeaverInstance

            public override bool Validate()
            {
                // Each check stops at the first failure and returns false. The credentials request
                // at the end happens only when every check passes.
                if (!base.Validate())
                    return false;

                TypeDefDeclaration target = (TypeDefDeclaration) this.TargetElement;

                // Check that the type into which the aspect is composed is a class and not an interface.
                if ((target.Attributes & TypeAttributes.ClassSemanticsMask) != 0)
                {
                    // ClassSemanticsMask holds only the Interface bit, so a non-zero result means
                    // the target is an interface.
                    AspectWeaverMessageSource.Instance.Write(SeverityType.Error, "LA0016",
                                                        new object[] { this.AspectWeaver.GetAspectDisplayName(), target.Name });
                    return false;
                }

                // Check that injected interfaces are interfaces and not simple types.
                foreach (IntroduceInterfaceSpecification injectedInterface in this.injectedInterfaces)
                {
                    // Only the first non-interface entry is reported; the entries after it are not
                    // checked.
                    if (!injectedInterface.InterfaceType.BelongsToClassification(TypeClassifications.Interface))
                    {
                        AspectWeaverMessageSource.Instance.Write(SeverityType.Error, "LA0037", new object[] { injectedInterface.InterfaceType, target });
                        return false;
                    }
                }

                // Request generation of the method GetInstanceCredentials.
                this.AspectWeaver.AspectWeaverTask.InstanceCredentialsManager.RequestGetInstanceCredentialsMethod( target );

                return true;
            }

            #endregion
        }

        #endregion
    }
}
