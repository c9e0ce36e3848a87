/*
 * Checks the advice methods of an aspect that runs code on method entry, exit, success, exception,
 * resume and yield, and turns every matched target method into a body transformation. The weaver
 * validates each advice method alone and gets its module-level helpers from the module cache. One
 * group per aspect then files each advice into one handler slot by its attribute type and prepares
 * two shared transformations from the filled slots. For each candidate target, ValidateTarget
 * applies cross-module and state-machine rules. ProvideTransformations then picks how a state
 * machine is treated and adds one or two transformation instances. The group reads the parent's
 * Assets and SemanticAdvisingHelper, so the weaver's Initialize must run before the group uses
 * them.
 */
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Internals;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.AspectWeaver.SemanticAdvising;
using PostSharp.Sdk.AspectWeaver.Serialization;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.AspectWeaver.TypeBuilder;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Collections;
using PostSharp.Sdk.Extensibility.Compilers;
using PostSharp.Sdk.Extensibility.Tasks;
using PostSharp.Sdk.Serialization;
using static PostSharp.Sdk.User.Metrics;
using System;

namespace PostSharp.Sdk.AspectWeaver.AdviceWeavers
{
    #region Body

    internal class OnMethodBoundaryAdviceWeaver : GroupingAdviceWeaver
    {
        /// <summary>
        /// Both fields are set in Initialize from module.Cache; the nested group reads them through
        /// its parent reference.
        /// </summary>
        private Assets assets;
        private SemanticAdvisingHelper semanticAdvisingHelper;

        protected override void Initialize()
        {
            base.Initialize();

            this.RequiresRuntimeReflectionObject = false;

            var module = this.AspectWeaver.Module;

            this.assets = module.Cache.GetItem(() => new Assets(module));
            this.semanticAdvisingHelper = module.Cache.GetItem(() => new SemanticAdvisingHelper(module));

            // AddIfAbsent keeps the feature name from being recorded twice when several aspects
            // using this weaver are initialized.
            if (!this.AspectWeaver.ImplementationMetricsDisabled)
                CompilerUsage.UsedFeatures.Set.AddIfAbsent("OnMethodBoundaryAdvice");
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure writes one error and returns false, so
        /// an advice reports at most one of these messages. Base validation runs only after every
        /// local check has passed.
        /// </summary>
        public override bool ValidateAdvice(AdviceInfo adviceInfo)
        {
            var annotation = adviceInfo.Annotation;
            var targetMethod = annotation.TargetElement as MethodDefDeclaration;

            // We demand that advices are applied to methods.
            if (targetMethod == null)
            {
                AspectWeaverMessageSource.Instance.Write(
                    annotation,
                    SeverityType.Error,
                    "LA0084",
                    annotation.Value.Constructor.DeclaringType.Name,
                    annotation.TargetElement);

                return false;
            }

            // Advice handlers must return void; any other return type is rejected with LA0144.
            if (!targetMethod.ReturnType.IsIntrinsic(IntrinsicType.Void))
            {
                AspectWeaverMessageSource.Instance.Write(
                    annotation,
                    SeverityType.Error,
                    "LA0144",
                    annotation.Value.Constructor.DeclaringType,
                    annotation.TargetElement);

                return false;
            }

            if (targetMethod.Visibility != Visibility.Public)
            {
                AspectWeaverMessageSource.Instance.Write(
                    annotation,
                    SeverityType.Error,
                    "LA0087",
                    annotation.Value.Constructor.DeclaringType.Name,
                    annotation.TargetElement);

                return false;
            }

            var namedArguments = adviceInfo.Annotation.Value.NamedArguments;
            // An advice that names a Master may not also set the state-machine options, because
            // GetSemanticallyAdvisedMethods reads them from MasterAdvice only. Setting any one of
            // the three together with Master gives LA0135.
            if ((namedArguments["ApplyToStateMachine"] != null || namedArguments["SemanticallyAdvisedMethodKinds"] != null || namedArguments["UnsupportedTargetAction"] != null) &&
                (namedArguments["Master"] != null))
            {
                AspectWeaverMessageSource.Instance.Write(
                    annotation,
                    SeverityType.Error,
                    "LA0135",
                    annotation.Value.Constructor.DeclaringType.Name,
                    annotation.TargetElement,
                    "SemanticallyAdvisedMethodKinds, ApplyToStateMachine, UnsupportedTargetAction");

                return false;
            }

            return base.ValidateAdvice(adviceInfo);
        }

        protected override AdviceGroup CreateAdviceGroup()
        {
            return new OnMethodBoundaryAdviceGroup(this);
        }

        /// <summary>
        /// Collects all the advices of one aspect. The base constructor limits targets to ordinary
        /// methods and instance and static constructors, and accepts only non-abstract ones.
        /// </summary>
        private class OnMethodBoundaryAdviceGroup : PointcutAwareAdviceGroup
        {
            private readonly OnMethodBoundaryAdviceWeaver parent;

            /// <summary>
            /// Has one slot per advice kind. SetHandler fills the slots in Initialize, and the
            /// transformation receives them by reference.
            /// </summary>
            private PostSharp.Sdk.AspectWeaver.Transformations.OnMethodBoundaryAdvices advices;
            private OnMethodBoundaryTransformation transformation;
            private StateMachineMarkerTransformation stateMachineMarkerTransformation;

            public OnMethodBoundaryAdviceGroup( OnMethodBoundaryAdviceWeaver parent )
                : base(
                    parent,
                    MulticastTargets.Method | MulticastTargets.InstanceConstructor | MulticastTargets.StaticConstructor,
                    MulticastAttributes.NonAbstract)
            {
                this.advices = new PostSharp.Sdk.AspectWeaver.Transformations.OnMethodBoundaryAdvices(this);
                this.parent = parent;
                this.SupportsAdviceParameters = true;
            }

            protected override void Initialize()
            {
                base.Initialize();

                // Advices are matched by the full name of their attribute type. A name outside
                // these six cases falls through the switch and fills no slot.
                foreach (AdviceInfo adviceInfo in this.Advices)
                {
                    switch (adviceInfo.Annotation.Value.Constructor.DeclaringType.Name)
                    {
                        case "PostSharp.Aspects.Advices.OnMethodEntryAdvice":
                            this.SetHandler(adviceInfo, ref this.advices.OnEntry);
                            break;

                        case "PostSharp.Aspects.Advices.OnMethodExitAdvice":
                            this.SetHandler(adviceInfo, ref this.advices.OnExit);
                            break;

                        case "PostSharp.Aspects.Advices.OnMethodExceptionAdvice":
                            this.SetHandler(adviceInfo, ref this.advices.OnException);
                            break;

                        case "PostSharp.Aspects.Advices.OnMethodSuccessAdvice":
                            this.SetHandler(adviceInfo, ref this.advices.OnSuccess);
                            break;

                        case "PostSharp.Aspects.Advices.OnMethodResumeAdvice":
                            this.SetHandler(adviceInfo, ref this.advices.OnResume);
                            break;

                        case "PostSharp.Aspects.Advices.OnMethodYieldAdvice":
                            this.SetHandler(adviceInfo, ref this.advices.OnYield);
                            break;
                    }
                }

                // Built only after the loop, so the transformation is created with every handler
                // slot already filled.
                this.transformation = new OnMethodBoundaryTransformation(
                    this.AdviceWeaver.AspectWeaver,
                    ref this.advices);

                this.PrepareTransformation(this.transformation);

                // Prepared for every group, but ProvideTransformations creates an instance of it
                // only when an existing state machine is modified.
                this.stateMachineMarkerTransformation = new StateMachineMarkerTransformation(this.AdviceWeaver.AspectWeaver);
                this.PrepareTransformation(this.stateMachineMarkerTransformation);
            }

            /// <summary>
            /// A legacy advice parameter must be exactly MethodExecutionArgs; any other type gives
            /// LA0085.
            /// </summary>
            protected override bool ValidateLegacyParameter( AdviceInfo adviceInfo, ParameterDeclaration parameter )
            {
                if (!parameter.ParameterType.Equals(this.parent.assets.MethodExecutionArgsType))
                {
                    AspectWeaverMessageSource.Instance.Write(
                        parameter,
                        SeverityType.Error,
                        "LA0085",
                        adviceInfo.AdviceName,
                        adviceInfo.TargetElement);
                    return false;
                }

                return true;
            }

            protected override bool ValidateTarget( AspectWeaverInstance aspectWeaverInstance, MetadataDeclaration target, MulticastTargets acceptableTargets, MulticastAttributes acceptableTargetAttributes )
            {
                // For a target in another module, AnyAbstraction is added to the accepted
                // attributes before base validation runs, so the NonAbstract limit does not reject
                // it. Constructors and static constructors in that module are then refused, and a
                // virtual method only produces a warning.
                var isCrossModule = target.Module != this.parent.AspectWeaver.Module;
                if ( isCrossModule )
                {
                    acceptableTargetAttributes = acceptableTargetAttributes
                                                 | MulticastAttributes.AnyAbstraction;
                }

                if ( !base.ValidateTarget( aspectWeaverInstance, target, acceptableTargets, acceptableTargetAttributes ) )
                    return false;

                if (isCrossModule)
                {
                    // This cast relies on the group's multicast targets, which admit only methods
                    // and constructors.
                    var targetMethod = (MethodDefDeclaration) target;

                    if ( targetMethod.Name == ".ctor")
                    {
                        AspectWeaverMessageSource.Instance.Write(
                            this.MasterAdvice.TargetElement,
                            SeverityType.Error,
                            "LA0181",
                            this.MasterAdvice.TargetElement,
                            targetMethod.DeclaringType );
                        return false;
                    }

                    if (targetMethod.Name == ".cctor")
                    {
                        AspectWeaverMessageSource.Instance.Write(
                            this.MasterAdvice.TargetElement,
                            SeverityType.Error,
                            "LA0182",
                            this.MasterAdvice.TargetElement,
                            targetMethod.DeclaringType );
                        return false;
                    }

                    if ( targetMethod.IsVirtual )
                    {
                        AspectWeaverMessageSource.Instance.Write(
                            this.MasterAdvice.TargetElement,
                            SeverityType.Warning,
                            "LA0184",
                            this.MasterAdvice.TargetElement,
                            targetMethod.GetDisplayName() );
                    }
                }

                // Check state machine and advice specific constrains.
                var targetMethodDef = (MethodDefDeclaration) target;
                // The advised state-machine kinds come from the master advice's named arguments;
                // see GetSemanticallyAdvisedMethods.
                var stateMachineInfo = this.AdviceWeaver.AspectWeaver.CompilerAdapterService.GetStateMachineInfo( targetMethodDef );
                var appliesToStateMachine = this.parent.semanticAdvisingHelper.ShouldApplyToStateMachine(
                    targetMethodDef, 
                    this.GetSemanticallyAdvisedMethods(),
                    stateMachineInfo );

                if (appliesToStateMachine)
                {
                    // Is true only when the compiler adapter found a state machine and the target
                    // is its public method. Other targets must be supported async-like or
                    // enumerable methods, unless UnsupportedTargetAction is set to something other
                    // than Default, in which case these two checks are skipped.
                    var isStateMachinePublicMethod = stateMachineInfo.Kind != StateMachineKind.None && stateMachineInfo.PublicMethod == targetMethodDef;
                    if (!isStateMachinePublicMethod)
                    {
                        if (!this.parent.semanticAdvisingHelper.IsSupportedAsyncLikeMethod(targetMethodDef) &&
                            !this.parent.semanticAdvisingHelper.IsSupportedEnumerableMethod(targetMethodDef) &&
                            this.GetUnsupportedTargetAction() == UnsupportedTargetAction.Default)
                        {
                            AspectWeaverMessageSource.Instance.Write(
                                target,
                                SeverityType.Error,
                                "LA0175",
                                this.MasterAdvice.TargetElement,
                                target);
                            return false;
                        }

                        // When the helper reports no async support, only enumerable methods pass
                        // under the Default action, and the rest get LA0188.
                        if (!this.parent.semanticAdvisingHelper.IsAsyncSupported &&
                            !this.parent.semanticAdvisingHelper.IsEnumerableMethod(targetMethodDef) &&
                            this.GetUnsupportedTargetAction() == UnsupportedTargetAction.Default)
                        {
                            AspectWeaverMessageSource.Instance.Write(
                                target,
                                SeverityType.Error,
                                "LA0188",
                                this.MasterAdvice.TargetElement,
                                target);
                            return false;
                        }
                    }

                    // Async iterator should be validated for incorrect state machine kind.
                    if ( this.advices.OnYield.IsActive || this.advices.OnResume.IsActive )
                    {
                        if (!AsyncIteratorHelper.ValidateAsyncIteratorUse(this.GetUnsupportedTargetAction(), stateMachineInfo, this.MasterAdvice, target))
                            return false;
                    }
                }

                return true;
            }

            /// <summary>
            /// Gets the same state-machine information that ValidateTarget used. The last argument
            /// to GetTransformationKind is true only when neither the OnYield nor the OnResume slot
            /// is active.
            /// </summary>
            protected override void ProvideTransformations( AspectWeaverInstance aspectWeaverInstance, PointcutMatch pointcutMatch, AspectWeaverTransformationAdder adder )
            {
                var methodDef = (MethodDefDeclaration) pointcutMatch.TargetDeclaration;
                var stateMachineInfo = this.AdviceWeaver.AspectWeaver.CompilerAdapterService.GetStateMachineInfo( methodDef );
                var semanticallyAdvisedMethods = this.GetSemanticallyAdvisedMethods();
                var shouldApplyToStateMachine = this.parent.semanticAdvisingHelper.ShouldApplyToStateMachine( methodDef, semanticallyAdvisedMethods, stateMachineInfo );
                var stateMachineTransformKind = this.parent.semanticAdvisingHelper.GetTransformationKind(
                    shouldApplyToStateMachine,
                    stateMachineInfo,
                    methodDef,
                    this.GetUnsupportedTargetAction(),
                    !this.advices.OnYield.IsActive && !this.advices.OnResume.IsActive);

                // Under this kind, no transformation is added for the target at all.
                if ( stateMachineTransformKind == StateMachineTransformationKindInternal.DoNotTransform )
                    return;

                var transformationInstance = this.transformation.CreateInstance( aspectWeaverInstance, null,
                    stateMachineTransformKind.TransformToObsoleteKind(), this.WeavingSymbolAttributes, (MethodDefDeclaration) pointcutMatch.TargetDeclaration );

                // When an existing state machine is modified, a marker instance that wraps the
                // body transformation instance is added first, and the body transformation follows
                // it.
                if ( stateMachineTransformKind == StateMachineTransformationKindInternal.ModifyExistingStateMachine )
                {
                    var stateMachineTransformation = this.stateMachineMarkerTransformation.CreateInstance( aspectWeaverInstance, (PostSharp.Sdk.AspectInfrastructure.IMethodBodyTransformationInstance) transformationInstance );
                    adder.Add( pointcutMatch.TargetDeclaration, stateMachineTransformation );
                }                

                adder.Add( pointcutMatch.TargetDeclaration, transformationInstance );
            }

            /// <summary>
            /// Each slot takes at most one advice. A second advice of the same kind reports LA0059,
            /// naming both methods, and leaves the first handler in place.
            /// </summary>
            private void SetHandler( AdviceInfo adviceInfo, ref PostSharp.Sdk.AspectWeaver.Transformations.AdviceInstance advice )
            {
                if ( advice.Method != null )
                {
                    AspectWeaverMessageSource.Instance.Write(
                        adviceInfo.Annotation,
                        SeverityType.Error,
                        "LA0059",
                        this.AdviceWeaver.AspectWeaver.AspectType,
                        advice.Method.Method.Name,
                        ((IMethod) adviceInfo.Annotation.TargetElement).Name );
                    return;
                }

                var method = (MethodDefDeclaration) adviceInfo.Annotation.TargetElement;

                var methodExecutionAdviceOptimizations = AdviceAnalyzers.MethodExecutionAdviceAnalyzer.GetOptimizations( this.AdviceWeaver.AspectWeaver, method );

                var handlerMethod = new GenericMethodReference( method, adviceInfo.GenericContext );

                // Legacy mode means the first parameter is MethodExecutionArgs. For example,
                // OnEntry(MethodExecutionArgs args) gives true, and a handler with no parameters
                // gives false.
                var legacyMode = handlerMethod.Method.Parameters.Count > 0 && handlerMethod.Method.Parameters[0].ParameterType.Equals( this.parent.assets.MethodExecutionArgsType );

                advice = new PostSharp.Sdk.AspectWeaver.Transformations.AdviceInstance( handlerMethod,
                    (int) methodExecutionAdviceOptimizations,
                    adviceInfo,
                    legacyMode );
            }

            /// <summary>
            /// Precedence is SemanticallyAdvisedMethodKinds, then ApplyToStateMachine, then
            /// Default. For example, with only ApplyToStateMachine = true the result is Async |
            /// Iterator; with false it is None.
            /// </summary>
            private SemanticallyAdvisedMethodKinds GetSemanticallyAdvisedMethods()
            {
                // 1) "SemanticallyAdvisedMethodKinds"
                var namedArgument = MasterAdvice.Annotation.Value.NamedArguments["SemanticallyAdvisedMethodKinds"];
                if (namedArgument != null)
                    return (SemanticallyAdvisedMethodKinds)namedArgument.Value.GetRuntimeValue();

                // 2) "ApplyToStateMachine"
                namedArgument = MasterAdvice.Annotation.Value.NamedArguments["ApplyToStateMachine"];
                if (namedArgument != null)
                {
                    var applyToStateMachine = (bool) namedArgument.Value.GetRuntimeValue();
                    if (!applyToStateMachine)
                        return SemanticallyAdvisedMethodKinds.None;

                    return SemanticallyAdvisedMethodKinds.Async |
                           SemanticallyAdvisedMethodKinds.Iterator;
                }

                // 3) Defaults
                return SemanticallyAdvisedMethodKinds.Default;
            }
        }

        /// <summary>
        /// Holds the MethodExecutionArgs type signature, resolved once per module, which
        /// ValidateLegacyParameter and SetHandler compare against.
        /// </summary>
        private sealed class Assets
        {
            public readonly ITypeSignature MethodExecutionArgsType;

            public Assets( ModuleDeclaration module )
            {
                this.MethodExecutionArgsType = module.Cache.GetType( typeof(MethodExecutionArgs) );
            }
        }
    }
    #endregion
}
