/*
 * Weaves an on-method-boundary aspect into target methods. Initialize resolves the six advice
 * methods of the boundary and state-machine-boundary interfaces through a per-module cache and
 * binds each to a slot in the shared advice set. It then builds one boundary transformation and
 * one state-machine marker transformation that every aspect instance reuses. Each nested instance
 * checks state-machine use, picks a transformation kind and adds transformations to its target
 * method, so Initialize must run before any instance is used.
 */
#region

using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Configuration;
using PostSharp.Reflection;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver.SemanticAdvising;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility.Compilers;
using static PostSharp.Sdk.User.Metrics;

#endregion

namespace PostSharp.Sdk.AspectWeaver.AspectWeavers
{
    internal class OnMethodBoundaryAspectWeaver : MethodExecutionAspectWeaver
    {
        /// <summary>
        /// Shared by every weaver of this type and handed to the base constructor as the default
        /// configuration.
        /// </summary>
        private static readonly OnMethodBoundaryAspectConfigurationAttribute
            defaultConfiguration = new OnMethodBoundaryAspectConfigurationAttribute();

        private Assets assets;

        /// <summary>
        /// Filled in Initialize; instances read it to learn which advices are active.
        /// </summary>
        private OnMethodBoundaryAdvices advices;
        private StateMachineMarkerTransformation stateMachineMarkerTransformation;

        public OnMethodBoundaryAspectWeaver() : base(defaultConfiguration)
        {
        }

        protected override AspectWeaverInstance CreateAspectWeaverInstance(AspectInstanceInfo aspectInstanceInfo)
        {
            return new OnMethodBoundaryAspectWeaverInstance(this, aspectInstanceInfo);
        }

        protected override void Initialize()
        {
            base.Initialize();
            this.RequiresRuntimeReflectionObject = false;
            ModuleDeclaration module = this.Module;
            // The factory only runs when the module cache cannot supply an Assets item, so the
            // interface and method lookups can be reused across weavers of the same module.
            this.assets = module.Cache.GetItem(() => new Assets(module));

            this.advices = new OnMethodBoundaryAdvices();

            // The boolean is true only for OnYield and OnResume, the two state-machine advices;
            // each call writes its result into the matching advice field.
            this.SetAdvice(this.assets.OnEntryMethod, false, out this.advices.OnEntry);
            this.SetAdvice(this.assets.OnSuccessMethod, false, out this.advices.OnSuccess);
            this.SetAdvice(this.assets.OnExitMethod, false, out this.advices.OnExit);
            this.SetAdvice(this.assets.OnExceptionMethod, false, out this.advices.OnException);
            this.SetAdvice(this.assets.OnYieldMethod, true, out this.advices.OnYield);
            this.SetAdvice(this.assets.OnResumeMethod, true, out this.advices.OnResume);

            // Only the four plain boundary advices add to the base count here; OnYield and
            // OnResume are counted per instance, and only when the target is a state machine.
            if (this.advices.OnEntry.IsActive)
            {
                this.LinesOfCodeAvoidedImplicitBase += this.GetImplicitLinesOfCodeAvoidedByAdvice(this.advices.OnEntry.Method.Method);
            }

            if (this.advices.OnSuccess.IsActive)
            {
                this.LinesOfCodeAvoidedImplicitBase += this.GetImplicitLinesOfCodeAvoidedByAdvice(this.advices.OnSuccess.Method.Method);
            }

            if (this.advices.OnExit.IsActive)
            {
                this.LinesOfCodeAvoidedImplicitBase += this.GetImplicitLinesOfCodeAvoidedByAdvice(this.advices.OnExit.Method.Method);
            }

            if (this.advices.OnException.IsActive)
            {
                this.LinesOfCodeAvoidedImplicitBase += this.GetImplicitLinesOfCodeAvoidedByAdvice(this.advices.OnException.Method.Method);
            }

            // Built after every SetAdvice call so the transformation receives the complete advice
            // set, which is passed by reference.
            this.transformation = new OnMethodBoundaryTransformation(this, ref this.advices);
            this.ApplyWaivedEffects(this.transformation);

            // Used only for targets whose existing state machine is modified.
            this.stateMachineMarkerTransformation = new StateMachineMarkerTransformation(this);

            if (!this.ImplementationMetricsDisabled)
            {
                CompilerUsage.UsedFeatures.Set.AddIfAbsent("OnMethodBoundaryAspect");
            }
        }

        private class OnMethodBoundaryAspectWeaverInstance : MethodExecutionAspectWeaverInstance
        {
            private readonly OnMethodBoundaryAspectWeaver parent;

            public OnMethodBoundaryAspectWeaverInstance(OnMethodBoundaryAspectWeaver aspectWeaver, AspectInstanceInfo aspectInstanceInfo) :
                base(aspectWeaver, aspectInstanceInfo)
            {
                this.parent = aspectWeaver;
            }

            /// <summary>
            /// Returns false as soon as a check fails, which stops this instance from being woven.
            /// </summary>
            public override bool Validate()
            {
                if (!base.Validate())
                {
                    return false;
                }

                // The async-iterator check runs only when the aspect applies to the state machine
                // and at least one state-machine advice is active; otherwise plain boundary
                // advices need no extra check.
                if (this.applyToStateMachine)
                {
                    if (this.parent.advices.OnYield.IsActive ||
                        this.parent.advices.OnResume.IsActive)
                    {
                        if (
                            !AsyncIteratorHelper.ValidateAsyncIteratorUse(this.GetUnsupportedTargetAction(), this.stateMachineInfo, this.AspectWeaver,
                                                                          (MethodDefDeclaration)this.TargetElement))
                        {
                            return false;
                        }
                    }
                }

                return true;
            }

            public override void ProvideAspectTransformations(AspectWeaverTransformationAdder adder)
            {
                MethodDefDeclaration targetMethod = (MethodDefDeclaration)this.TargetElement;

                // The last argument is true when neither OnYield nor OnResume is active, telling
                // the helper that no state-machine advice must be woven.
                StateMachineTransformationKindInternal transformationKind = this.parent.semanticAdvisingHelper.GetTransformationKind(
                    this.applyToStateMachine, this.stateMachineInfo, targetMethod, this.GetUnsupportedTargetAction(),
                    !this.parent.advices.OnYield.IsActive && !this.parent.advices.OnResume.IsActive);

                // Nothing is added and no lines of code are counted for this target.
                if (transformationKind == StateMachineTransformationKindInternal.DoNotTransform)
                {
                    return;
                }

                AspectWeaverTransformationInstance transformationInstance = this.parent.transformation.CreateInstance(
                    this, null, transformationKind.TransformToObsoleteKind(), this.GetWeavingSymbolAttributes(), (MethodDefDeclaration)this.TargetElement);

                // The marker is added before the main transformation on the same target; the cast
                // requires the created instance to implement IMethodBodyTransformationInstance.
                if (transformationKind == StateMachineTransformationKindInternal.ModifyExistingStateMachine)
                {
                    adder.Add(this.TargetElement, this.parent.stateMachineMarkerTransformation.CreateInstance(this, (IMethodBodyTransformationInstance) transformationInstance));
                }

                adder.Add(this.TargetElement, transformationInstance);

                // This depends only on the target's state-machine kind, not on the chosen
                // transformation kind, so OnYield and OnResume add to the avoided lines of code
                // for any state-machine target that was not skipped above.
                if (this.stateMachineInfo.Kind != StateMachineKind.None)
                {
                    if (this.parent.advices.OnYield.IsActive)
                    {
                        this.IncrementLinesOfCodeAvoided(this.parent.advices.OnYield.Method.Method);
                    }

                    if (this.parent.advices.OnResume.IsActive)
                    {
                        this.IncrementLinesOfCodeAvoided(this.parent.advices.OnResume.Method.Method);
                    }
                }
            }

            /// <summary>
            /// Reads the configured advised method kinds, passing a fixed fallback flag value
            /// alongside the selector.
            /// </summary>
            protected override SemanticallyAdvisedMethodKinds GetSemanticallyAdvisedMethods()
            {
                return
                    this.GetConfigurationValue(
                        (OnMethodBoundaryAspectConfiguration c) => c.SemanticallyAdvisedMethodKinds,
                        (SemanticallyAdvisedMethodKinds) 23);
            }
        }

        /// <summary>
        /// Holds the interface methods that the advice slots are bound to, resolved once per Assets
        /// object.
        /// </summary>
        private class Assets
        {
            public readonly IMethod OnEntryMethod;
            public readonly IMethod OnExceptionMethod;
            public readonly IMethod OnExitMethod;
            public readonly IMethod OnResumeMethod;
            public readonly IMethod OnSuccessMethod;
            public readonly IMethod OnYieldMethod;

            public Assets(ModuleDeclaration module)
            {
                // The cast assumes the cached type for the interface is a named type; the same
                // pattern is used for the state-machine interface below.
                INamedType onMethodBoundaryAspect = (INamedType)module.Cache.GetType(typeof(IOnMethodBoundaryAspect));
                this.OnEntryMethod = module.FindMethod(onMethodBoundaryAspect, nameof(IOnMethodBoundaryAspect.OnEntry));
                this.OnExitMethod = module.FindMethod(onMethodBoundaryAspect, nameof(IOnMethodBoundaryAspect.OnExit));
                this.OnSuccessMethod = module.FindMethod(onMethodBoundaryAspect, nameof(IOnMethodBoundaryAspect.OnSuccess));
                this.OnExceptionMethod = module.FindMethod(onMethodBoundaryAspect, nameof(IOnMethodBoundaryAspect.OnException));
                INamedType onStateMachineBoundaryAspect = (INamedType)module.Cache.GetType(typeof(IOnStateMachineBoundaryAspect));
                this.OnYieldMethod = module.FindMethod(onStateMachineBoundaryAspect, nameof(IOnStateMachineBoundaryAspect.OnYield));
                this.OnResumeMethod = module.FindMethod(onStateMachineBoundaryAspect, nameof(IOnStateMachineBoundaryAspect.OnResume));
            }
        }
    }
}
