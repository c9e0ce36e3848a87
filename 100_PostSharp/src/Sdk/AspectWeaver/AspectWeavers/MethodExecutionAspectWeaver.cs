/*
 * Shared groundwork for weavers of aspects that run advice around a method's execution, with
 * methods, instance constructors and static constructors as valid targets. Initialize obtains a
 * per-module SemanticAdvisingHelper. Derived weavers call SetAdvice to turn the aspect class's
 * override of an interface advice method into an AdviceInstance, or into a default one when no
 * advice is to be woven. Each weaver instance records its target's state-machine information in
 * OnInitialized, together with whether the aspect should apply to that state machine. Validate
 * then uses both, along with module and constructor checks, to reject targets with errors or flag
 * them with warnings.
 */
using PostSharp.Aspects;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver.AdviceAnalyzers;
using PostSharp.Sdk.AspectWeaver.SemanticAdvising;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeWeaver;
using PostSharp.Sdk.Extensibility.Compilers;
using PostSharp.Sdk.Extensibility.Licensing;
using StateMachineKind = PostSharp.Reflection.StateMachineKind;
using PostSharp.Sdk.Utilities;
using PostSharp.Aspects.Configuration;
using PostSharp.Aspects.Internals;

namespace PostSharp.Sdk.AspectWeaver.AspectWeavers
{
    internal abstract class MethodExecutionAspectWeaver : MethodLevelAspectWeaver
    {
        /// <summary>
        /// Set in Initialize and read by instances through their parent for every state-machine
        /// decision, so it is null until Initialize has run.
        /// </summary>
        protected SemanticAdvisingHelper semanticAdvisingHelper;

        /// <summary>
        /// Assigned by derived weavers only when their advice is active, so it can stay null;
        /// derived instances test it before adding any transformation.
        /// </summary>
        protected OnMethodBoundaryTransformation transformation;

        protected MethodExecutionAspectWeaver( AspectConfigurationAttribute defaultConfiguration)
            : base( defaultConfiguration, MulticastTargets.Method | MulticastTargets.InstanceConstructor | MulticastTargets.StaticConstructor )
        { }


        protected override void Initialize()
        {
            base.Initialize();
            ModuleDeclaration module = this.Module;
            // Taken from the module's cache with a factory, so the helper is built only when the
            // cache does not already hold one for this module.
            this.semanticAdvisingHelper = module.Cache.GetItem( () => new SemanticAdvisingHelper( module ) );
        }


        /// <summary>
        /// Maps one advice method of the aspect interface to an AdviceInstance. It looks for the
        /// aspect type's override of that method. With no override found, the flags are
        /// NonOverridden. With one found, the analyzer's optimizations are used, except that an
        /// analyzer result of None is raised to All when optimizeNotOverridden is true and the
        /// override is declared on OnMethodBoundaryAspect itself. The advice is built only when the
        /// final flags lack NonOverridden.
        /// </summary>
        protected void SetAdvice( IMethod method, bool optimizeNotOverridden, out AdviceInstance advice )
        {
            MethodDefDeclaration methodDefinition = method.GetMethodDefinition();
            GenericMethodReference methodInAspectClass = methodDefinition.FindOverride( this.AspectType );
            MethodExecutionAdviceOptimizations optimizations;
            if ( methodInAspectClass != null )
            {
                optimizations = MethodExecutionAdviceAnalyzer.GetOptimizations( this, methodInAspectClass.Method );

                if ( optimizations == MethodExecutionAdviceOptimizations.None && optimizeNotOverridden )
                {
                    // Compares the declaring type's Name with the full name of
                    // OnMethodBoundaryAspect, so this matches only that base class's own
                    // implementation and never an override in a user aspect.
                    if ( methodInAspectClass.Method.DeclaringType.Name == typeof(OnMethodBoundaryAspect).FullName )
                    {
                        optimizations = MethodExecutionAdviceOptimizations.All;
                    }
                }
            }
            else
            {
                optimizations = MethodExecutionAdviceOptimizations.NonOverridden;
            }

            // Example: an aspect overriding the method gets analyzer flags without NonOverridden,
            // so an advice carrying those flags as an int is produced; with no override the flags
            // are NonOverridden and the default advice is returned.
            if ( (optimizations & MethodExecutionAdviceOptimizations.NonOverridden) == 0 )
            {
                advice = new AdviceInstance( methodInAspectClass, (int) optimizations, null, true );
            }
            else
            {
                // Callers check IsActive on the result before building a transformation from it.
                advice = default;
            }
        }



        /// <summary>
        /// Per-target weaving instance shared by method-execution weavers; derived instances supply
        /// the semantically advised method kinds and provide the transformations.
        /// </summary>
        protected abstract class MethodExecutionAspectWeaverInstance : MethodLevelAspectWeaverInstance
        {
            private readonly MethodExecutionAspectWeaver parent;
            protected bool applyToStateMachine;
            protected StateMachineInfo stateMachineInfo;

            /// <summary>
            /// Kinds read from the aspect configuration and handed to ShouldApplyToStateMachine in
            /// OnInitialized.
            /// </summary>
            protected abstract SemanticallyAdvisedMethodKinds GetSemanticallyAdvisedMethods();

            protected MethodExecutionAspectWeaverInstance( MethodExecutionAspectWeaver aspectWeaver, AspectInstanceInfo aspectInstanceInfo ) : base( aspectWeaver, aspectInstanceInfo )
            {
                this.parent = aspectWeaver;
            }

            protected override void OnInitialized()
            {
                base.OnInitialized();

                MethodDefDeclaration methodDef = (MethodDefDeclaration) this.TargetElement;

                // Validate and derived instances' ProvideAspectTransformations read both fields,
                // so they depend on this method having set them first.
                this.stateMachineInfo = this.AspectWeaver.CompilerAdapterService.GetStateMachineInfo( methodDef );
                this.applyToStateMachine = this.parent.semanticAdvisingHelper.ShouldApplyToStateMachine( methodDef,
                                                                                                          this.GetSemanticallyAdvisedMethods(),
                                                                                                          this.stateMachineInfo  );
            }



            /// <summary>
            /// Runs the base validation first, then the module-specific rules, then the
            /// state-machine rules; any error returns false, while a warning lets validation go on.
            /// </summary>
            public override bool Validate()
            {
                if ( !base.Validate() )
                {
                    return false;
                }

                MethodDefDeclaration methodDef = (MethodDefDeclaration) this.TargetElement;

                // Targets in the module being woven must not be abstract; for targets in other
                // modules, constructors and static constructors are rejected and virtual methods
                // only draw a warning.
                if ( this.TargetElement.Module == this.parent.Module )
                {
                    // same module
                    if (methodDef.DeclaringType.IsInterface() 
                        && methodDef.IsAbstract)
                    {
                        MessageLocationExtensions.Write( AspectWeaverMessageSource.Instance, this.SymAspectInstance, SeverityType.Error, "LA0130", this.AspectType, methodDef );
                        return false;

                    }
                    else if ( methodDef.IsAbstract )
                    {
                        MessageLocationExtensions.Write( AspectWeaverMessageSource.Instance, this.SymAspectInstance, SeverityType.Error, "LA0126", this.AspectType, methodDef );
                        return false;
                    }
                }
                else
                {
                    // cross-module
                    if ( methodDef.Name == ".ctor" )
                    {
                        MessageLocationExtensions.Write( AspectWeaverMessageSource.Instance, this.SymAspectInstance, SeverityType.Error, "LA0179", this.AspectWeaver.GetAspectDisplayName(), methodDef.DeclaringType );
                        return false;
                    }

                    if ( methodDef.Name == ".cctor" )
                    {
                        MessageLocationExtensions.Write( AspectWeaverMessageSource.Instance, this.SymAspectInstance, SeverityType.Error, "LA0180", this.AspectWeaver.GetAspectDisplayName(), methodDef.DeclaringType );
                        return false;

                    }

                    // A warning only, so validation continues to the state-machine checks.
                    if ( methodDef.IsVirtual )
                    {
                        MessageLocationExtensions.Write( AspectWeaverMessageSource.Instance, this.SymAspectInstance, SeverityType.Warning, "LA0183", this.AspectWeaver.GetAspectDisplayName(),
                                                      methodDef.GetDisplayName() );
                    }

                }

                if ( this.applyToStateMachine )
                {
                    // These checks apply when no compiler-built state machine was found or the
                    // target is not that state machine's public method.
                    if ( this.stateMachineInfo.Kind == StateMachineKind.None || this.stateMachineInfo.PublicMethod != methodDef )
                    {
                        // Both errors are raised only when the unsupported-target action is Error;
                        // under any other action the target passes these checks.
                        if ( !this.parent.semanticAdvisingHelper.IsSupportedAsyncLikeMethod( methodDef ) &&
                             !this.parent.semanticAdvisingHelper.IsSupportedEnumerableMethod( methodDef ) &&
                             this.GetUnsupportedTargetAction() == UnsupportedTargetAction.Error )
                        {
                            MessageLocationExtensions.Write( AspectWeaverMessageSource.Instance, this.SymAspectInstance, SeverityType.Error, "LA0174", this.AspectWeaver.GetAspectDisplayName(), methodDef );
                            return false;
                        }

                        if ( !this.parent.semanticAdvisingHelper.IsAsyncSupported && this.GetUnsupportedTargetAction() == UnsupportedTargetAction.Error )
                        {
                            MessageLocationExtensions.Write( AspectWeaverMessageSource.Instance, this.SymAspectInstance, SeverityType.Error, "LA0187", this.AspectWeaver.GetAspectDisplayName(), methodDef );
                            return false;
                        }
                    }
                }

                return true;
            }

            protected override LicensedPackages GetLicenseRequirements()
            {
                // The base license requirements are passed through the framework-to-essentials
                // downgrade helper.
                return LicensedPackagesHelper.DowngradeFrameworkToEssentials( base.GetLicenseRequirements(), true );
            }
        }



    }
}
