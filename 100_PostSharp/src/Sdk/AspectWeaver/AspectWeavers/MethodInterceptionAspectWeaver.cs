/*
 * Weaves MethodInterceptionAspect. At initialization the weaver checks how the aspect type
 * overrides OnInvoke and OnInvokeAsync, and it builds a synchronous and an asynchronous
 * interception transformation only for the advices that stay active. CreateAspectWeaverInstance
 * builds a MethodInterceptionAspectWeaverInstance for each aspect instance it is given. That
 * instance records the target's state-machine information, validates the target, and picks which
 * of the two shared transformations to add. The async transformation is used for supported
 * async-like methods. Otherwise the synchronous one is used, unless the target is void, an
 * iterator or awaitable and the unsupported-target action is Ignore.
 */
using System;
using PostSharp.Aspects;
using PostSharp.Aspects.Configuration;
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
using static PostSharp.Sdk.User.Metrics;
using PostSharp.Sdk.Extensibility.AssetIndex;
using PostSharp.Aspects.Internals;

namespace PostSharp.Sdk.AspectWeaver.AspectWeavers
{
    /// <summary>
    /// Implements <see cref="MethodInterceptionAspect"/>.
    /// </summary>
    internal class MethodInterceptionAspectWeaver : MethodLevelAspectWeaver
    {
        /// <summary>
        /// Default configuration handed to the base constructor together with
        /// MulticastTargets.Method; being static, it is shared by every object of this weaver type.
        /// </summary>
        private static readonly MethodInterceptionAspectConfigurationAttribute defaultConfiguration = new MethodInterceptionAspectConfigurationAttribute();

        /// <summary>
        /// Resolved OnInvoke and OnInvokeAsync method definitions, assigned in Initialize and read
        /// when advices are set and when lines of code avoided are counted.
        /// </summary>
        private Assets assets;
        private SemanticAdvisingHelper semanticAdvisingHelper;
        /// <summary>
        /// Synchronous interception transformation. It stays null when OnInvoke is not an active
        /// advice, and the instance code treats null as "no synchronous path".
        /// </summary>
        private MethodInterceptionTransformation transformation;
        /// <summary>
        /// Transformation for OnInvokeAsync. It is null when that advice is inactive, which
        /// includes the case where the async interface could not be resolved.
        /// </summary>
        private AsyncMethodInterceptionTransformation asyncTransformation;

        public MethodInterceptionAspectWeaver()
            : base( defaultConfiguration, MulticastTargets.Method )
        { }



        protected override AspectWeaverInstance CreateAspectWeaverInstance( AspectInstanceInfo aspectInstanceInfo )
        {
            return new MethodInterceptionAspectWeaverInstance( this, aspectInstanceInfo );
        }


        protected override void Initialize()
        {
            base.Initialize();

            this.RequiresRuntimeReflectionObject = false;

            // The assets and the semantic advising helper come from the module's cache; the
            // lambdas only say how to build them for this module.
            ModuleDeclaration module = this.AspectWeaverTask.Project.Module;
            this.assets = module.Cache.GetItem( () => new Assets( module ) );
            this.semanticAdvisingHelper = module.Cache.GetItem( () => new SemanticAdvisingHelper( module ) );

            // Both advices start at their default value. SetAdvice overwrites each one through an
            // out parameter, and the whole struct is then passed by ref to the transformation
            // constructors.
            MethodInterceptionAdvices advices = default;

            // With false, an analyzer result of None is kept even when the override found is the
            // one declared on MethodInterceptionAspect itself, so OnInvoke then stays an active
            // advice.
            this.SetAdvice( this.assets.OnInvocationMethod, 
                            false, 
                            out advices.OnInvoke );
                            

            // With true, finding OnInvokeAsync only on MethodInterceptionAspect upgrades a None
            // result to All. This advice is also left at its default when OnAsyncInvocationMethod
            // is null.
            this.SetAdvice( this.assets.OnAsyncInvocationMethod, 
                            true, 
                            out advices.OnInvokeAsync );



            // Each transformation is built and has its waived effects applied only for an active
            // advice.
            if ( advices.OnInvoke.IsActive )
            {
                this.transformation = new MethodInterceptionTransformation( this, ref advices );
                this.ApplyWaivedEffects( this.transformation );
            }

            if ( advices.OnInvokeAsync.IsActive )
            {
                this.asyncTransformation = new AsyncMethodInterceptionTransformation( this, ref advices );
                this.ApplyWaivedEffects( this.asyncTransformation );
            }

            // Records the feature name in compiler usage unless implementation metrics are
            // disabled.
            if ( !this.ImplementationMetricsDisabled )
            {
                CompilerUsage.UsedFeatures.Set.AddIfAbsent( "MethodInterceptionAspect" );
            }
        }

      
        /// <summary>
        /// Builds the advice for one interface method. The override in AspectType is located, and
        /// its optimizations are read from MethodInterceptionAdviceAnalyzer. An AdviceInstance is
        /// created only if the result lacks the NonOverridden flag; otherwise the advice is left at
        /// its default. A null method yields NonOverridden and therefore a default advice.
        /// </summary>
        private void SetAdvice( MethodDefDeclaration method, bool optimizeNotOverridden, out AdviceInstance advice )
        {
            MethodInterceptionAdviceOptimizations optimizations;
            GenericMethodReference methodInAspectClass = method?.FindOverride( this.AspectType );

            if ( methodInAspectClass != null )
            {
                optimizations = MethodInterceptionAdviceAnalyzer.GetOptimizations( this, methodInAspectClass.Method );

                if ( optimizations == MethodInterceptionAdviceOptimizations.None && optimizeNotOverridden )
                {
                    // Compares the declaring type's Name with the full name of
                    // MethodInterceptionAspect. All optimizations are assumed only when this
                    // matches, the analyzer reported None and the caller asked for it.
                    if ( methodInAspectClass.Method.DeclaringType.Name == typeof(MethodInterceptionAspect).FullName )
                    {
                        optimizations = MethodInterceptionAdviceOptimizations.All;
                    }
                }
            }
            else
            {
                // No override in the aspect type. Marking it NonOverridden sends the test below to
                // the default branch, so methodInAspectClass is never dereferenced while null.
                optimizations = MethodInterceptionAdviceOptimizations.NonOverridden;
            }

            if ( (optimizations & MethodInterceptionAdviceOptimizations.NonOverridden) == 0 )
            {
                advice = new AdviceInstance( methodInAspectClass, (int) optimizations, null, true );
            }
            else
            {
                advice = default;
            }
        }


        /// <summary>
        /// Weaving instance of the <see cref="MethodInterceptionAspectWeaver"/>.
        /// </summary>
        private class MethodInterceptionAspectWeaverInstance : MethodLevelAspectWeaverInstance
        {
            private readonly MethodInterceptionAspectWeaver parent;
            /// <summary>
            /// Computed in OnInitialized. It gates whether the async transformation is considered,
            /// both in ProvideAspectTransformations and in Validate.
            /// </summary>
            private bool applyToStateMachine;
            /// <summary>
            /// State-machine description of the target, used for the iterator check and for
            /// async-iterator validation.
            /// </summary>
            private StateMachineInfo stateMachineInfo;


            public MethodInterceptionAspectWeaverInstance( MethodInterceptionAspectWeaver aspectWeaver, AspectInstanceInfo aspectInstanceInfo ) : base( aspectWeaver, aspectInstanceInfo )
            {
                this.parent = aspectWeaver;
            }

            protected override void OnInitialized()
            {
                base.OnInitialized();

                MethodDefDeclaration methodDef = (MethodDefDeclaration)this.TargetElement;

                // Both values depend only on the target method and the configured advised kinds,
                // so they are computed once here and reused by later methods.
                this.stateMachineInfo = this.AspectWeaver.CompilerAdapterService.GetStateMachineInfo( methodDef );
                this.applyToStateMachine = this.parent.semanticAdvisingHelper.ShouldApplyToStateMachine( methodDef,
                                                                                                          this.GetSemanticallyAdvisedMethods(),
                                                                                                          this.stateMachineInfo );
            }

            /// <summary>
            /// Adds at most one interception transformation. For example, with both advices active
            /// and a state-machine target the helper accepts as async-like, the async
            /// transformation is added and the method returns. A void target under Ignore gets
            /// nothing. Every other case falls through to the synchronous transformation when it
            /// exists.
            /// </summary>
            public override void ProvideAspectTransformations( AspectWeaverTransformationAdder adder )
            {
                if ( this.parent.asyncTransformation != null && this.applyToStateMachine )
                {
                    MethodDefDeclaration methodDef = (MethodDefDeclaration) this.TargetElement;

                    // Maybe we can start using OnInvokeAsync.                  

                    if ( this.parent.semanticAdvisingHelper.IsSupportedAsyncLikeMethod( methodDef ) )
                    {
                        adder.Add( this.TargetElement,
                                   this.parent.asyncTransformation.CreateInstance( this,
                                                                                   this.GetWeavingSymbolAttributes() ) );
                        // The lines-of-code metric is credited to the advice method that is
                        // actually woven, here OnInvokeAsync.
                        this.IncrementLinesOfCodeAvoided( this.parent.assets.OnAsyncInvocationMethod );
                        return;
                    }
                    else
                    {
                        // It is not an async method but is an iterator or a 'void' method.

                        bool hasOnInvoke = methodDef.ReturnParameter.ParameterType.IsIntrinsic( IntrinsicType.Void ) ||
                                           this.stateMachineInfo.Kind == StateMachineKind.Iterator ||
                                           this.parent.semanticAdvisingHelper.IsAwaitableMethod( methodDef );

                        // A void, iterator or awaitable target that is not supported async-like is
                        // skipped entirely when the action is Ignore and OnInvoke is active. With
                        // any other action, control continues to the synchronous path.
                        if ( hasOnInvoke && this.parent.transformation != null && this.GetUnsupportedTargetAction() == UnsupportedTargetAction.Ignore )
                        {
                            return;
                        }

                    }
                }


                // The case of synchronous methods falls here.
                if ( this.parent.transformation != null )
                {
                    // Reached for ordinary methods, for targets not handled as state machines, and
                    // when no async transformation exists. Nothing is added if OnInvoke is
                    // inactive too.
                    adder.Add( this.TargetElement, parent.transformation.CreateInstance( this, this.GetWeavingSymbolAttributes() ) );
                    this.IncrementLinesOfCodeAvoided( this.parent.assets.OnInvocationMethod );
                }
            }

        

            /// <summary>
            /// Writes an error and returns false at the first check the target fails. The
            /// cross-module virtual warning (LA0183) and the LA0185 warning do not stop validation.
            /// </summary>
            public override bool Validate()
            {
                if ( !base.Validate() )
                {
                    return false;
                }

                MethodDefDeclaration methodDef = (MethodDefDeclaration) this.TargetElement;

                // Constructors and static constructors are recognized by their metadata names
                // .ctor and .cctor and are rejected.
                if ( methodDef.Name == ".ctor" )
                {
                    MessageLocationExtensions.Write( AspectWeaverMessageSource.Instance, this.SymAspectInstance, SeverityType.Error, "LA0113", this.AspectWeaver.GetAspectDisplayName(), methodDef.DeclaringType );
                    return false;
                }

                if ( methodDef.Name == ".cctor" )
                {
                    MessageLocationExtensions.Write( AspectWeaverMessageSource.Instance, this.SymAspectInstance, SeverityType.Error, "LA0114", this.AspectWeaver.GetAspectDisplayName(), methodDef.DeclaringType );
                    return false;
                }

                // Methods returning by reference are rejected before any module or async checks.
                if ( methodDef.ReturnParameter.ParameterType.IsByRef() )
                {
                    MessageLocationExtensions.Write( AspectWeaverMessageSource.Instance, this.SymAspectInstance, SeverityType.Error, "LA0164", this.AspectWeaver.GetAspectDisplayName(), this.TargetElement );
                    return false;
                }


                // Abstract interface members are rejected only when declared in the module being
                // woven. For methods of another module, only virtual ones draw a warning, and
                // validation goes on.
                if ( (methodDef.Module == this.parent.Module) )
                {
                    // same module
                    if ( methodDef.DeclaringType.IsInterface() && methodDef.IsAbstract )
                    {
                        MessageLocationExtensions.Write( AspectWeaverMessageSource.Instance, this.SymAspectInstance, SeverityType.Error, "LA0130", this.AspectType, methodDef );
                        return false;
                    }

                }
                else
                {
                    // cross-module

                    if ( methodDef.IsVirtual )
                    {
                        MessageLocationExtensions.Write( AspectWeaverMessageSource.Instance, this.SymAspectInstance, SeverityType.Warning, "LA0183", this.AspectWeaver.GetAspectDisplayName(), methodDef );
                    }
                }


                // The Fallback action is rejected when OnInvoke is inactive and the synchronous
                // transformation is therefore absent.
                if ( this.parent.transformation == null && this.GetUnsupportedTargetAction() == UnsupportedTargetAction.Fallback )
                {
                    MessageLocationExtensions.Write( AspectWeaverMessageSource.Instance, this.SymAspectInstance, SeverityType.Error, "LA0171", this.AspectWeaver.GetAspectDisplayName() );
                    return false;
                }

                SemanticallyAdvisedMethodKinds kinds = this.GetSemanticallyAdvisedMethods();
                // Async checks run only when some semantically advised kind is configured. Take
                // OnInvokeAsync active and a state-machine target that is not supported
                // async-like. If it returns void, it fails with LA0166 under Error and passes
                // under other actions. If it is neither void nor awaitable, it passes only when
                // the synchronous transformation exists.
                if ( kinds != SemanticallyAdvisedMethodKinds.None )
                {
                    if ( this.parent.asyncTransformation != null )
                    {
                        if ( this.applyToStateMachine )
                        {
                            if ( !AsyncIteratorHelper.ValidateAsyncIteratorUse( this.GetUnsupportedTargetAction(), this.stateMachineInfo, this.AspectWeaver, methodDef ) )
                            {
                                return false;
                            }

                            if ( !this.parent.semanticAdvisingHelper.IsSupportedAsyncLikeMethod( methodDef ) )
                            {
                                if ( methodDef.ReturnParameter.ParameterType.IsIntrinsic( IntrinsicType.Void ) ||
                                     this.parent.semanticAdvisingHelper.IsAwaitableMethod( methodDef ) )
                                {
                                    if ( this.GetUnsupportedTargetAction() == UnsupportedTargetAction.Error )
                                    {
                                        MessageLocationExtensions.Write( AspectWeaverMessageSource.Instance, this.SymAspectInstance, SeverityType.Error, "LA0166", this.AspectWeaver.GetAspectDisplayName(), methodDef );
                                        return false;
                                    }
                                }
                                else if ( this.parent.transformation == null )
                                {
                                    MessageLocationExtensions.Write( AspectWeaverMessageSource.Instance, this.SymAspectInstance, SeverityType.Error, "LA0166", this.AspectWeaver.GetAspectDisplayName(), methodDef );
                                    return false;
                                }
                            }
                        }
                        else if ( this.parent.transformation == null )
                        {
                            // The target is not handled as a state machine and OnInvoke is
                            // inactive, so neither transformation could apply.
                            MessageLocationExtensions.Write( AspectWeaverMessageSource.Instance, this.SymAspectInstance, SeverityType.Error, "LA0166", this.AspectWeaver.GetAspectDisplayName(), methodDef );
                            return false;
                        }
                    }
                    else if ( (kinds & (SemanticallyAdvisedMethodKinds.Async | SemanticallyAdvisedMethodKinds.Iterator)) != 0 && this.applyToStateMachine &&
                              this.parent.semanticAdvisingHelper.IsAsyncSupported )
                    {
                        // This is not a fatal error, so we will just issue a warning.

                        MessageLocationExtensions.Write( AspectWeaverMessageSource.Instance, this.SymAspectInstance, SeverityType.Warning, "LA0185", this.AspectWeaver.GetAspectDisplayName(), methodDef );
                    }
                }


                return true;
            }

           


            /// <summary>
            /// Reads the configured kinds, falling back to Default; the result feeds
            /// ShouldApplyToStateMachine and the checks in Validate.
            /// </summary>
            private SemanticallyAdvisedMethodKinds GetSemanticallyAdvisedMethods()
            {
                return
                    this.GetConfigurationValue<MethodInterceptionAspectConfiguration, SemanticallyAdvisedMethodKinds>( c => c.SemanticallyAdvisedMethodKinds,
                                                                                                                      SemanticallyAdvisedMethodKinds.Default ) &
                    ~(SemanticallyAdvisedMethodKinds.NonAsync); // MethodInterceptionAspectConfiguration.SemanticallyAdvisedMethodKinds cannot be NonAsync.
            }


            protected override LicensedPackages GetLicenseRequirements()
            {
                return LicensedPackagesHelper.DowngradeFrameworkToEssentials( base.GetLicenseRequirements(), true );
            }
        }

        /// <summary>
        /// Resolves the interface methods whose overrides define the advices.
        /// IAsyncMethodInterceptionAspect is looked up with DontThrowException, and
        /// OnAsyncInvocationMethod stays null when that type cannot be resolved, which leaves the
        /// async path inactive.
        /// </summary>
        private class Assets
        {
            public readonly MethodDefDeclaration OnInvocationMethod;
            public readonly MethodDefDeclaration OnAsyncInvocationMethod;

            public Assets( ModuleDeclaration module )
            {
                this.OnInvocationMethod = module.FindMethod( (INamedType) module.Cache.GetType( typeof(IMethodInterceptionAspect) ), "OnInvoke" ).GetMethodDefinition();

                ITypeSignature onAsyncType = module.Cache.GetType( typeof(IAsyncMethodInterceptionAspect), BindingOptions.DontThrowException );
                if ( onAsyncType != null )
                {
                    this.OnAsyncInvocationMethod = module.FindMethod( (INamedType) onAsyncType, "OnInvokeAsync" ).GetMethodDefinition();
                }
            }
        }
    }
}
