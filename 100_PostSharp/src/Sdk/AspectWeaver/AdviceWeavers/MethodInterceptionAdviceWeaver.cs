/*
 * Validates methods marked as synchronous or async method-invocation advice and decides, for each
 * method an aspect targets, whether to weave synchronous interception, async interception or
 * nothing. The weaver's Initialize stores an Assets object and a SemanticAdvisingHelper obtained
 * through the module cache, and both are then read by every advice group it creates. A group's
 * Initialize sorts its advices into the OnInvoke and OnInvokeAsync slots through SetHandler and
 * prepares one transformation per active slot. That has to happen before ProvideTransformations
 * runs, because it uses those transformation objects. ValidateTarget and ValidateAdvice report
 * errors and reject bad targets and bad advice methods, while ProvideTransformations adds
 * transformation instances for each matched target.
 */
using PostSharp.Aspects;
using PostSharp.Aspects.Internals;
using PostSharp.Sdk.AspectWeaver.AdviceAnalyzers;
using PostSharp.Sdk.AspectWeaver.SemanticAdvising;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Collections;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility.Compilers;
using static PostSharp.Sdk.User.Metrics;
using System;
using System.Threading.Tasks;
using PostSharp.Extensibility;
using PostSharp.Reflection;

namespace PostSharp.Sdk.AspectWeaver.AdviceWeavers
{
    internal sealed class MethodInterceptionAdviceWeaver : GroupingAdviceWeaver
    {
        /// <summary>
        /// Type signatures that advice validation and transformation creation compare against,
        /// obtained once through the module cache.
        /// </summary>
        private Assets assets;
        private SemanticAdvisingHelper semanticAdvisingHelper;

        protected override void Initialize()
        {
            base.Initialize();

            this.RequiresRuntimeReflectionObject = false;

            ModuleDeclaration module = this.AspectWeaver.Module;
            // The lambda is passed to the module cache rather than called directly, so the cache
            // can return an existing Assets object for this module or build one.
            this.assets = module.Cache.GetItem<Assets>(() => new Assets(module));

            this.semanticAdvisingHelper = module.Cache.GetItem(() => new SemanticAdvisingHelper(module));

            // Set project metrics.
            if ( !this.AspectWeaver.ImplementationMetricsDisabled )
            {
                // AddIfAbsent keeps the feature name from being recorded twice when this
                // initialization runs more than once in the same compilation.
                CompilerUsage.UsedFeatures.Set.AddIfAbsent( "MethodInterceptionAdvice" );
            }
        }


        protected override AdviceGroup CreateAdviceGroup()
        {
            // The back reference lets the group read the weaver's assets and
            // semanticAdvisingHelper fields.
            return new MethodInterceptionAdviceGroup(this);

        }
        
        /// <summary>
        /// Base filter accepts non-abstract methods only; ValidateTarget widens this to any
        /// abstraction for targets that are not interface methods of the current module.
        /// </summary>
        private class MethodInterceptionAdviceGroup : PointcutAwareAdviceGroup
        {
            private readonly MethodInterceptionAdviceWeaver parent;
            /// <summary>
            /// Holds the OnInvoke and OnInvokeAsync slots and is passed by ref to both
            /// transformation constructors.
            /// </summary>
            private MethodInterceptionAdvices advices;
            /// <summary>
            /// Created in Initialize only when the matching slot is active, otherwise left null,
            /// which is why ProvideTransformations checks IsActive before using it.
            /// </summary>
            private MethodInterceptionTransformation transformation;
            private AsyncMethodInterceptionTransformation asyncTransformation;

            public MethodInterceptionAdviceGroup(MethodInterceptionAdviceWeaver parent)
                : base(
                    parent,
                    MulticastTargets.Method,
                    MulticastAttributes.NonAbstract)
            {
                this.parent = parent;

                this.SupportsAdviceParameters = true;
                this.advices = new MethodInterceptionAdvices(this);
            }

            protected override void Initialize()
            {
                base.Initialize();


                // Advices are told apart by the full name of their attribute type; advices with
                // any other attribute type are skipped here.
                foreach (AdviceInfo adviceInfo in Advices)
                {

                    switch (adviceInfo.Annotation.Value.Constructor.DeclaringType.Name)
                    {
                        case "PostSharp.Aspects.Advices.OnMethodInvokeAdvice":
                            // SetHandler reports an error instead of overwriting when the slot is
                            // already filled.
                            this.SetHandler(adviceInfo, ref this.advices.OnInvoke);
                            break;

                        case "PostSharp.Aspects.Advices.OnMethodInvokeAsyncAdvice":
                            this.SetHandler(adviceInfo, ref this.advices.OnInvokeAsync);
                            break;
                    }
                }


                if ( this.advices.OnInvoke.IsActive )
                {
                    this.transformation = new MethodInterceptionTransformation( this.AdviceWeaver.AspectWeaver, ref this.advices );
                    this.PrepareTransformation(this.transformation);
                }

                if ( this.advices.OnInvokeAsync.IsActive )
                {
                    this.asyncTransformation = new AsyncMethodInterceptionTransformation( this.AdviceWeaver.AspectWeaver, ref this.advices );
                    this.PrepareTransformation(this.asyncTransformation);
                }

                // The Fallback action is rejected with LA0173 on the master advice's target
                // whenever no synchronous OnInvoke advice is present.
                if ( !this.advices.OnInvoke.IsActive && this.GetUnsupportedTargetAction() == UnsupportedTargetAction.Fallback )
                {
                    AspectWeaverMessageSource.Instance.Write( this.MasterAdvice.TargetElement, SeverityType.Error, "LA0173", this.MasterAdvice.TargetElement );
                }
            }


            /// <summary>
            /// A legacy advice parameter must be exactly the MethodInterceptionArgs type; any other
            /// type reports LA0085 and fails validation.
            /// </summary>
            protected override bool ValidateLegacyParameter( AdviceInfo adviceInfo, ParameterDeclaration parameter )
            {
                if ( !parameter.ParameterType.Equals( this.parent.assets.MethodInterceptionArgsType ) )
                {
                    AspectWeaverMessageSource.Instance.Write( adviceInfo.TargetElement, SeverityType.Error, "LA0085", adviceInfo.AdviceName, adviceInfo.TargetElement );
                    return false;
                }

                return true;
            }

            /// <summary>
            /// Async handling is checked first and may end the method early. A supported async-like
            /// target gets only the async transformation. A target that is not async-like gets
            /// nothing when it returns void, is an iterator or is awaitable, and OnInvoke is
            /// active, and the action is Ignore. Every other case falls through to synchronous
            /// interception if OnInvoke is active. For example, an unsupported awaitable target
            /// under the Fallback action reaches the synchronous branch.
            /// </summary>
            protected override void ProvideTransformations(
                AspectWeaverInstance aspectWeaverInstance,
                PointcutMatch pointcutMatch,
                AspectWeaverTransformationAdder adder )
            {
                if ( this.advices.OnInvokeAsync.IsActive )
                {
                    // The cast relies on the group targeting methods only, as set in its
                    // constructor.
                    MethodDefDeclaration targetMethod = (MethodDefDeclaration)pointcutMatch.TargetDeclaration;

                    StateMachineInfo stateMachineInfo = this.parent.AspectWeaver.CompilerAdapterService.GetStateMachineInfo( targetMethod );

                    bool semanticAdvisingMatch = this.parent.semanticAdvisingHelper.ShouldApplyToStateMachine(
                        targetMethod,
                        GetSemanticallyAdvisedMethods(),
                        stateMachineInfo );


                    if ( semanticAdvisingMatch )
                    {
                        bool isSupportedAsyncStateMachine = false;

                        isSupportedAsyncStateMachine = this.parent.semanticAdvisingHelper.IsSupportedAsyncLikeMethod( targetMethod );

                        if ( isSupportedAsyncStateMachine )
                        {
                            adder.Add(targetMethod, this.asyncTransformation.CreateInstance(aspectWeaverInstance, WeavingSymbolAttributes));
                            return;
                        }
                        else
                        {
                            bool isAsyncOrSynchronousIterator = targetMethod.ReturnParameter.ParameterType.IsIntrinsic(IntrinsicType.Void) ||
                                                                stateMachineInfo.Kind == StateMachineKind.Iterator ||
                                                                this.parent.semanticAdvisingHelper.IsAwaitableMethod( targetMethod );

                            if ( isAsyncOrSynchronousIterator && this.advices.OnInvoke.IsActive && this.GetUnsupportedTargetAction() == UnsupportedTargetAction.Ignore )
                            {
                                return;
                            }
                        }
                    }
                }

                // Method interception.
                if ( this.advices.OnInvoke.IsActive )
                {
                    // The advice method is bound against IMethodBinding for this target; a null
                    // result means no synchronous transformation is added.
                    GenericMethodReference bindingMethodSpec = this.advices.OnInvoke.GetAdviceMethodSpec(
                        aspectWeaverInstance,
                        pointcutMatch,
                        (IMethod) pointcutMatch.TargetDeclaration,
                        this.parent.assets.MethodBindingType );
                    if ( bindingMethodSpec != null )
                    {
                        adder.Add(pointcutMatch.TargetDeclaration, this.transformation.CreateInstance(aspectWeaverInstance, WeavingSymbolAttributes, bindingMethodSpec));
                    }
                }
            }

            /// <summary>
            /// Returns false after reporting an error for targets that cannot be intercepted.
            /// Warnings alone leave the target valid.
            /// </summary>
            protected override bool ValidateTarget(AspectWeaverInstance aspectWeaverInstance, MetadataDeclaration target, MulticastTargets acceptableTargets, MulticastAttributes acceptableTargetAttributes)
            {

                // External means the target belongs to a module other than the one being woven.
                bool isExternal = target.Module != this.parent.AspectWeaver.Module;

                MethodDefDeclaration targetMethod = (MethodDefDeclaration) target;

                // Interface methods of the current module keep the non-abstract requirement, so
                // the base check rejects them.
                if ( isExternal || !targetMethod.DeclaringType.IsInterface() )
                {
                    // Do not limit the targets of normal method aspects to be non-abstract. Thus, they can apply to
                    // abstract methods. This allows to configure aspects using SetAspectAttribute in batch mode
                    // on entire type hierarchies, which contain both abstract and inherited concrete methods.
                    // When woven, the aspect will apply to concrete methods only.
                    acceptableTargetAttributes |= MulticastAttributes.AnyAbstraction;
                }

                if (!base.ValidateTarget(aspectWeaverInstance, target, acceptableTargets, acceptableTargetAttributes))
                {
                    return false;
                }

                // Instance constructors report LA0113 and static constructors report LA0114, both
                // naming the declaring type.
                if ( targetMethod.Name == ".ctor" )
                {
                    AspectWeaverMessageSource.Instance.Write( this.MasterAdvice.TargetElement, SeverityType.Error, "LA0113",this.MasterAdvice.TargetElement, targetMethod.DeclaringType );
                    return false;
                }
                else if ( targetMethod.Name == ".cctor" )
                {
                    AspectWeaverMessageSource.Instance.Write( this.MasterAdvice.TargetElement, SeverityType.Error, "LA0114", this.MasterAdvice.TargetElement, targetMethod.DeclaringType );
                    return false;
                }

                // Methods returning by reference are rejected with LA0164.
                if ( targetMethod.ReturnParameter.ParameterType.IsByRef() )
                {
                    AspectWeaverMessageSource.Instance.Write( targetMethod, SeverityType.Error, "LA0164", this.parent.AspectWeaver.GetAspectDisplayName(), targetMethod );
                    return false;
                }

                // Virtual methods from another module only produce warning LA0184 and continue to
                // validation.
                if ( isExternal && targetMethod.IsVirtual )
                {
                    AspectWeaverMessageSource.Instance.Write( this.MasterAdvice.TargetElement, SeverityType.Warning, "LA0184", this.MasterAdvice.TargetElement, targetMethod );
                }

                // State-machine checks run only when some method kinds remain after
                // GetSemanticallyAdvisedMethods masks out unsupported ones.
                SemanticallyAdvisedMethodKinds allowedSemanticMethodKinds = this.GetSemanticallyAdvisedMethods();

                if ( allowedSemanticMethodKinds != SemanticallyAdvisedMethodKinds.None )
                {
                    StateMachineInfo stateMachineInfo = this.parent.AspectWeaver.CompilerAdapterService.GetStateMachineInfo( targetMethod );

                    bool isSemanticMatch = this.parent.semanticAdvisingHelper.ShouldApplyToStateMachine( targetMethod, allowedSemanticMethodKinds, stateMachineInfo );

                    if ( this.advices.OnInvokeAsync.IsActive )
                    {
                        if ( isSemanticMatch )
                        {
                            // Async iterator use is validated first, and its failure rejects the
                            // target.
                            if (!AsyncIteratorHelper.ValidateAsyncIteratorUse(
                                    this.GetUnsupportedTargetAction(),
                                    stateMachineInfo,
                                    this.MasterAdvice,
                                    targetMethod) )
                            {
                                return false;
                            }

                            // For non-iterator targets that are not supported async-like methods,
                            // the outcome depends on the return type. Void or awaitable returns
                            // fail only under the Default action. Other return types fail only
                            // when no OnInvoke advice exists.
                            if ( stateMachineInfo.Kind != StateMachineKind.Iterator
                                     && !this.parent.semanticAdvisingHelper.IsSupportedAsyncLikeMethod( targetMethod ) )
                            {
                                if ( 
                                    targetMethod.ReturnParameter.ParameterType.IsIntrinsic(IntrinsicType.Void) ||
                                    this.parent.semanticAdvisingHelper.IsAwaitableMethod(targetMethod))
                                {
                                    if ( this.GetUnsupportedTargetAction() == UnsupportedTargetAction.Default )
                                    {
                                        // Cannot apply async method interception without the actual async handling
                                        AspectWeaverMessageSource.Instance.Write( targetMethod, SeverityType.Error, "LA0172", this.MasterAdvice.TargetElement, targetMethod );
                                        return false;
                                    }
                                }
                                else
                                {
                                    if (!this.advices.OnInvoke.IsActive)
                                    {
                                        AspectWeaverMessageSource.Instance.Write( targetMethod, SeverityType.Error, "LA0172",
                                            this.MasterAdvice.TargetElement, targetMethod );
                                        return false;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // When the target is not a state-machine match, only synchronous
                            // OnInvoke can handle it, so its absence reports LA0172.
                            if ( !this.advices.OnInvoke.IsActive )
                            {
                                // Cannot apply async method interception without the actual async handling
                                AspectWeaverMessageSource.Instance.Write( targetMethod, SeverityType.Error, "LA0172",
                                    this.MasterAdvice.TargetElement, targetMethod );
                                return false;
                            }
                        }
                    }
                    else if ( ( (int)allowedSemanticMethodKinds & ( (int)SemanticallyAdvisedMethodKinds.Iterator | (int)SemanticallyAdvisedMethodKinds.Async ) ) != 0 )
                    {
                        // The intercepted method is the state machine, which collides with the target selection.
                        if ( isSemanticMatch && this.parent.semanticAdvisingHelper.IsAsyncSupported )
                        {
                            AspectWeaverMessageSource.Instance.Write( targetMethod, SeverityType.Warning, "LA0186",
                                this.MasterAdvice.TargetElement, targetMethod );
                        }
                    }
                }

                return true;
            }

            /// <summary>
            /// The first advice wins a slot. A second advice for the same slot reports LA0059,
            /// naming the aspect type, the already-bound method and the new method, and leaves the
            /// slot unchanged.
            /// </summary>
            private void SetHandler(AdviceInfo adviceInfo, ref AdviceInstance advice)
            {
                if (advice.Method != null)
                {
                    AspectWeaverMessageSource.Instance.Write(adviceInfo.Annotation, SeverityType.Error, "LA0059",  this.AdviceWeaver.AspectWeaver.AspectType, advice.Method.Method.Name, ((IMethod) adviceInfo.Annotation.TargetElement).Name );
                }
                else
                {
                    MethodDefDeclaration targetMethod = (MethodDefDeclaration) adviceInfo.Annotation.TargetElement;
                    // Optimizations come from analyzing the advice method body and are stored in
                    // the instance as an int.
                    MethodInterceptionAdviceOptimizations optimizations = MethodInterceptionAdviceAnalyzer.GetOptimizations(this.AdviceWeaver.AspectWeaver, targetMethod);
                    GenericMethodReference adviceSpec = new GenericMethodReference(targetMethod, adviceInfo.GenericContext);

                    // Instance is true only when the first parameter is MethodInterceptionArgs.
                    // OnInvoke(MethodInterceptionArgs args) gives true, while a parameterless
                    // advice method gives false.
                    bool isInstance = adviceSpec.Method.Parameters.Count > 0 && adviceSpec.Method.Parameters[0].ParameterType.Equals(this.parent.assets.MethodInterceptionArgsType);

                    advice = new AdviceInstance(adviceSpec, (int) optimizations, adviceInfo, isInstance);
                }
            }

            /// <summary>
            /// Reads the named argument from the master advice and falls back to a fixed default
            /// when the argument is absent.
            /// </summary>
            private SemanticallyAdvisedMethodKinds GetSemanticallyAdvisedMethods()
            {
                MemberValuePair semanticallyAdvisedMethodsValuePair = this.MasterAdvice.Annotation.Value.NamedArguments["SemanticallyAdvisedMethodKinds"];

                SemanticallyAdvisedMethodKinds semanticallyAdvisedMethods = semanticallyAdvisedMethodsValuePair is not null
                    ? (SemanticallyAdvisedMethodKinds)semanticallyAdvisedMethodsValuePair.Value.GetRuntimeValue()
                    : (SemanticallyAdvisedMethodKinds) 23;

                // These bits are cleared from whatever value was read. With no named argument, the
                // result is 23 & ~12, which is 19.
                const SemanticallyAdvisedMethodKinds notSupported = (SemanticallyAdvisedMethodKinds) 12;

                return semanticallyAdvisedMethods & ~notSupported;

            }

            
        }

        /// <summary>
        /// Errors after the visibility check accumulate in success, so one pass can report several
        /// problems. Base validation runs only when every local check passes.
        /// </summary>
        public override bool ValidateAdvice(AdviceInfo adviceInfo)
        {
            IAnnotationInstance annotation = adviceInfo.Annotation;

            bool success = true;

            MethodDefDeclaration adviceMethod = annotation.TargetElement as MethodDefDeclaration;

            // The advice must be a method definition; the method returns at once on failure
            // because every later check reads adviceMethod.
            if ( adviceMethod == null )
            {
                AspectWeaverMessageSource.Instance.Write( annotation, SeverityType.Error, "LA0084", annotation.Value.Constructor.DeclaringType, annotation.TargetElement );
                return false;
            }

            if ( adviceMethod.Visibility != Visibility.Public )
            {
                // Indicated advice method is not public and therefore cannot be called by the aspect weaver infrastructure.
                AspectWeaverMessageSource.Instance.Write( annotation, SeverityType.Error, "LA0087", annotation.Value.Constructor.DeclaringType, annotation.TargetElement );
                success = false;
            }

            switch ( adviceInfo.Annotation.Value.Constructor.DeclaringType.Name )
            {

                case "PostSharp.Aspects.Advices.OnMethodInvokeAdvice":
                    // Synchronous invoke advice must return void, otherwise LA0144 is reported.
                    if ( !adviceMethod.ReturnParameter.ParameterType.Equals( this.assets.VoidType ) )
                    {
                        AspectWeaverMessageSource.Instance.Write( annotation, SeverityType.Error, "LA0144", annotation.Value.Constructor.DeclaringType, annotation.TargetElement );
                        success = false;
                    }

                    break;

                case "PostSharp.Aspects.Advices.OnMethodInvokeAsyncAdvice":
                    // Async invoke advice must return exactly Task, otherwise LA0165 is reported
                    // with the expected type.
                    if ( !adviceMethod.ReturnParameter.ParameterType.Equals( this.assets.TaskType ) )
                    {
                        AspectWeaverMessageSource.Instance.Write( annotation, SeverityType.Error, "LA0165", annotation.Value.Constructor.DeclaringType, annotation.TargetElement, this.assets.TaskType );
                        success = false;
                    }

                    break;

            }

            MemberValuePairCollection namedArguments = adviceInfo.Annotation.Value.NamedArguments;
            // The indexer yields null for absent names. Setting either per-advice option together
            // with Master reports LA0135, listing both option names.
            if ( ( namedArguments["SemanticallyAdvisedMethodKinds"] != null ||
                 namedArguments["UnsupportedTargetAction"] != null ) && namedArguments["Master"] != null )
            {
                AspectWeaverMessageSource.Instance.Write(
                    annotation,
                    SeverityType.Error,
                    "LA0135",
                    annotation.Value.Constructor.DeclaringType.Name,
                    annotation.TargetElement,
                    "SemanticallyAdvisedMethodKinds, UnsupportedTargetAction"
                );
                success = false;
            }

            if ( !success )
                return false;

            return base.ValidateAdvice( adviceInfo );
        }


        /// <summary>
        /// Holds the type signatures resolved for one module and shared by all groups through the
        /// weaver's assets field.
        /// </summary>
        private class Assets
        {
            public readonly ITypeSignature MethodInterceptionArgsType;
            public readonly ITypeSignature VoidType;
            public readonly ITypeSignature TaskType;
            public readonly ITypeSignature MethodBindingType;

            public Assets(ModuleDeclaration module)
            {
                // MethodInterceptionArgs is looked up by FindType and stored in the module cache
                // on its own.
                this.MethodInterceptionArgsType = module.Cache.GetItem(() => module.FindType(typeof(MethodInterceptionArgs)));
                this.VoidType = module.Cache.GetIntrinsic( IntrinsicType.Void );
                // Task is bound with DontThrowException, unlike IMethodBinding, which uses the
                // default binding options.
                this.TaskType = module.Cache.GetType( typeof(Task), BindingOptions.DontThrowException );
                this.MethodBindingType = module.Cache.GetType( typeof(IMethodBinding), BindingOptions.Default );
            }
        }
    }
}
