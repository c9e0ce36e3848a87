/*
 * Rewrites the ordered list of body transformations for one target method so that advice aware of
 * async or iterator state machines can be woven into the state machine, while the other advice
 * stays around the outer method. PrepareTransformations walks the list from the end, inserts
 * wrapper, kickoff and MoveNext injection transformations, and records pre- and postprocessors.
 * After the walk it runs the preprocessors and restructures the compiler-generated MoveNext body.
 * It then fills the wrappers and appends a final postprocessing step. The nested types translate
 * the original body into another method body, redirect its returns, and reset or prepare state
 * machine state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.AspectInfrastructure.TransformationPipelines.StateMachineGeneration;
using PostSharp.Sdk.AspectInfrastructure.TransformationPipelines.StateMachineGeneration.Async;
using PostSharp.Sdk.AspectInfrastructure.TransformationPipelines.StateMachineGeneration.Iterator;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeWeaver;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Extensibility.Compilers;
using PostSharp.Sdk.WeavingSymbols;

namespace PostSharp.Sdk.AspectInfrastructure.TransformationPipelines
{
    /// <summary>
    /// Base for pipelines whose transformations replace or wrap a method body. Derived classes call
    /// PrepareTransformations before weaving, and the restructuring helpers when they need a
    /// detached principal block.
    /// </summary>
    internal abstract class MethodBodyTransformationPipeline : MethodTransformationPipeline
    {
        /// <summary>
        /// Built from the project module in the constructor. It answers whether async is supported
        /// at all and whether a method is async-like or enumerable; several methods here rely on
        /// those answers.
        /// </summary>
        private readonly SemanticAdvisingHelper semanticAdvisingHelper;
        /// <summary>
        /// Created only when the module supports async; otherwise this field stays null.
        /// </summary>
        private readonly InjectAsyncKickoffTransformation injectAsyncKickoffTransformation;
        private readonly InjectAsyncMoveNextTransformation injectAsyncMoveNextTransformation;
        /// <summary>
        /// Always created, unlike the async pair, so iterator weaving does not depend on async
        /// support.
        /// </summary>
        private readonly InjectEnumerableKickoffTransformation injectEnumerableKickoffTransformation;
        private readonly InjectEnumerableMoveNextTransformation injectEnumerableMoveNextTransformation;
        /// <summary>
        /// Turns on AsyncMoveNextBodyRestructureOptions.AwaitTaskAfterAsTask in
        /// RestructureMoveNextMethodBody.
        /// </summary>
        private readonly bool allowAwaitTaskAfterAsTask;

        /// <summary>
        /// Reads all configuration once per pipeline instance, so each transformation factory is
        /// shared by every method this pipeline handles.
        /// </summary>
        protected MethodBodyTransformationPipeline(AspectInfrastructureTask task) : base(task)
        {
            this.semanticAdvisingHelper = new SemanticAdvisingHelper(task.Project.Module); 

            if (this.semanticAdvisingHelper.IsAsyncSupported)
            {
                this.injectAsyncKickoffTransformation = new InjectAsyncKickoffTransformation(task);
                this.injectAsyncMoveNextTransformation = new InjectAsyncMoveNextTransformation(task);
            }

            this.injectEnumerableKickoffTransformation = new InjectEnumerableKickoffTransformation(task);
            this.injectEnumerableMoveNextTransformation = new InjectEnumerableMoveNextTransformation(task);

            // The non-short-circuit & still yields true only when the property could be evaluated
            // and evaluated to true; a missing property leaves the option off.
            this.allowAwaitTaskAfterAsTask = this.Task.Project.TryEvaluateBoolean("{$FixAwaitTaskAfterAsTask}", out bool value) & value;
        }

        /// <summary>
        /// Returns false, after an error has been written, when the advice order cannot be woven;
        /// otherwise it returns the new list through preparedTransformations. The walk runs from
        /// last to first and appends, and the list is reversed at the end. An item appended later
        /// in the walk therefore comes earlier in the result. Example on a method that is not
        /// compiled as a state machine, with one state machine-aware async advice B: the walk
        /// builds [Orig, MoveNext, B], closing adds Kickoff, and the reversal gives [Kickoff, B,
        /// MoveNext, Orig].
        /// </summary>
        protected bool PrepareTransformations(
            MethodDefDeclaration targetMethodDef,
            MethodSemantics semantic, 
            IDependencyTransformationInstance[] transformations, 
            Func<MethodBodyTransformationInstanceWrapper> getOriginalMethodTransformation, 
            out List<ITransformationInstance> preparedTransformations )
        {
            // Set first so every early false return leaves the out value null.
            preparedTransformations = null;
            // the number of transformations that require custom awaiter generation
            int requiresCustomAwaiterCount = 0;
            // indicates that at least one advice requires the awaited task object to be exposed as the reference
            bool requiresAwaitedTask = false;
            // indicates that at least one advice requires the awaited method to be exposed as the reference
            bool requiresAwaitedMethod = false;
            // new transformation list
            List<ITransformationInstance> newTransformations = new();

            // Run only after the walk has finished, against the original state machine, and before
            // MoveNext is restructured.
            List<IStateMachinePreprocessor> stateMachinePreprocessors = new();
            // Handed to a StateMachinePostProcessingTransformation that is appended after the
            // reversal, so it sits last in the list.
            List<IStateMachinePostprocessor> stateMachinePostprocessors = new();
            
            // sub-transformation indicator - makes sure multiple transformations are merged 
            bool hasSubTransformation = false;
            // Guards the one-time setup made for the first state machine-aware advice met in the
            // walk.
            bool stateMachineInfoRequested = false;
            // indicates that there was at least one transformation that didn't support state machines
            bool hasNonStateMachineAwareTransformation = false;
            // indicates that at least one original method transformation was already added
            bool originalMethodTransformationAdded = false;
            // Holds a pending original-method transformation between the moment it is requested
            // and the moment it is appended. It is non-null only in that window.
            ITransformationInstance originalMethodTransformation = null;
            // The first state machine-unaware advice met in the walk; it is named as the
            // conflicting advice in ordering errors.
            IDependencyTransformationInstance hasNonStateMachineAwareTransformationRefPoint = null;
            // Placeholder for the original MoveNext body. Its inner transformation is set only
            // after restructuring, because restructuring needs flags gathered over the whole walk.
            MethodBodyTransformationInstanceWrapper newMethodTransformationWrapper = null;
            // Placeholder for the transformation that uses the restructured state machine. It is
            // appended when a state machine-aware group is closed on an original state machine.
            MethodBodyTransformationInstanceWrapper stateMachineTransformationWrapper = null;
            // The compiler adapter service is required, so GetService is asked to fail rather than
            // return null.
            var stateMachineInfo = this.Task.Project.GetService<ICompilerAdapterService>(true)
                .GetStateMachineInfo(targetMethodDef);
            // Starts true for compiler-generated async or iterator methods. The first unaware
            // advice sets it to false, because everything beyond that advice then wraps a plain
            // method body.
            var isOriginalStateMachine = stateMachineInfo.Kind != StateMachineKind.None;

            // Closes the current state machine-aware group. On an original state machine it
            // appends the state machine wrapper; otherwise it appends our own kickoff
            // transformation.
            void AddRedirectionToStateMachine()
            {
                if (isOriginalStateMachine)
                {
                    // add new method (redirection to state machine) to preserve the advices before state machine
                    stateMachineTransformationWrapper = new MethodBodyTransformationInstanceWrapper();
                    newTransformations.Add(stateMachineTransformationWrapper);
                }
                else
                {
                    AddInjectOurKickoff(newTransformations, targetMethodDef);
                }
            }
            // Appends the pending original-method transformation, then clears it and marks it as
            // added so it is never requested or appended twice.
            void AddOriginalMethodTransformation()
            {
                newTransformations.Add(originalMethodTransformation);
                originalMethodTransformation = null;
                originalMethodTransformationAdded = true;
            }

            bool isEnumerableMethod = this.semanticAdvisingHelper.IsEnumerableMethod(targetMethodDef);
            
            // go through the list of transformations, including any advices (and their prerequisites)
            for ( int i = transformations.Length - 1; i >= 0; i-- )
            {
                // Walks from the last element to the first; see the method comment for how the
                // final reversal restores the order.
                IDependencyTransformationInstance transformation = transformations[i];
                // Items that are not method body transformations are appended unchanged and take
                // no part in grouping.
                if ( transformation is not IMethodBodyTransformationInstance methodTransformation )
                {
                    // pass through any transformations that don't implement IMethodBodyTransformationInstance interface
                    newTransformations.Add( transformation );
                    continue;
                }

                // The options flags decide the branch: state machine-aware, plus which awaiter,
                // task or method exposure the advice needs.
                MethodBodyTransformationOptions transformationOptions =
                        methodTransformation.GetOptionsCompatible(targetMethodDef, semantic);

                // if this is a state machine-aware advice
                if ((transformationOptions & MethodBodyTransformationOptions.StateMachineAware) != 0)
                {
                    // Fails when a YieldResumeAware advice meets an unaware advice already seen in
                    // this backward walk, that is, one placed after it in the input array, and the
                    // method is not enumerable.
                    if (IsUnsupportedYieldResumeOrdering(transformationOptions, hasNonStateMachineAwareTransformation, targetMethodDef))
                    {
                        RaiseAspectOrderingError(transformation, hasNonStateMachineAwareTransformationRefPoint, stateMachineInfo);
                        // invalid ordering (check PL-4119 for details)
                        return false;
                    }

                    // count the number of transformations that require custom asynchronous awaiter
                    if (!isEnumerableMethod)
                    {
                        // The custom awaiter, awaited task and awaited method requirements apply
                        // only to async methods, and only when a compiler-generated state machine
                        // exists to restructure. Without one, each requirement is an ordering
                        // error.
                        if ((transformationOptions & MethodBodyTransformationOptions.RequiresCustomAwaiter) != 0)
                        {
                            if (!isOriginalStateMachine)
                            {
                                RaiseAspectOrderingError(transformation, hasNonStateMachineAwareTransformationRefPoint, stateMachineInfo);
                                // adding state machine-aware transformations in wrong order not supported (check PL-4154 for details)
                                return false;
                            }

                            // Summed over all advice and passed to the MoveNext restructurer as
                            // the number of custom awaiters to generate.
                            ++requiresCustomAwaiterCount;
                        }

                        if ((transformationOptions & MethodBodyTransformationOptions.RequiresAwaitedTask) != 0)
                        {
                            if (!isOriginalStateMachine)
                            {
                                RaiseAspectOrderingError(transformation, hasNonStateMachineAwareTransformationRefPoint, stateMachineInfo);
                                // adding state machine-aware transformations in wrong order not supported (check PL-4154 for details)
                                return false;
                            }
                            
                            requiresAwaitedTask = true;
                        }

                        if ((transformationOptions & MethodBodyTransformationOptions.RequiresAwaitedMethod) != 0)
                        {
                            if (!isOriginalStateMachine)
                            {
                                RaiseAspectOrderingError(transformation, hasNonStateMachineAwareTransformationRefPoint, stateMachineInfo);
                                // adding state machine-aware transformations in wrong order not supported (check PL-4154 for details)
                                return false;
                            }

                            requiresAwaitedMethod = true;
                        }
                    }

                    // if this is a new state machine
                    if (!stateMachineInfoRequested)
                    {
                        // The one-time setup for the first aware advice.
                        stateMachineInfoRequested = true;
                        // if we're intercepting an original state machine, we want to:
                        // 1. fix-up and parameterize local variables and make it possible to access them from outside
                        if (isOriginalStateMachine)
                        {
                            // On an original state machine, preprocessing runs FixUp on the state
                            // machine info and postprocessing emits a state reset, according to
                            // the comments on those two classes.
                            stateMachinePreprocessors.Add(
                                new StateMachineFixUpPreprocessor(this.Task.Project));

                            // 2. make sure state is reset to original value to prevent multiple invocations of the state machine when one continuation part gets skipped (PL-3577)
                            stateMachinePostprocessors.Add(new StateMachineStateResetPostprocessor());
                        }

                        // 3. Add non state machine aware transformations before our kickoff method
                        if (!isOriginalStateMachine && !originalMethodTransformationAdded)
                        {
                            // Without an original state machine, our generated MoveNext needs the
                            // original body beneath it. That body is requested here and appended
                            // just below, before the MoveNext injection, so after reversal it
                            // follows the MoveNext.
                            originalMethodTransformation = getOriginalMethodTransformation();
                        }
                    }

                    // Advice that also acts as a preprocessor runs together with the built-in
                    // preprocessors after the walk.
                    if (transformation is IStateMachinePreprocessor preprocessor)
                    {
                        stateMachinePreprocessors.Add(preprocessor);
                    }

                    // if we haven't written a sub-transformation we get in front of others; otherwise 
                    // add to the first sub-transformation we had
                    if (!hasSubTransformation)
                    {
                        // Opens a new group. Every further aware advice is appended into it until
                        // an unaware advice or the end of the walk closes it.
                        if (isOriginalStateMachine)
                        {
                            newMethodTransformationWrapper = new MethodBodyTransformationInstanceWrapper();
                            newTransformations.Add(newMethodTransformationWrapper);
                        }
                        else
                        {
                            // Appends the original body first so that, after the reversal, it ends
                            // up after the injected MoveNext.
                            if (originalMethodTransformation != null)
                            {
                                AddOriginalMethodTransformation();
                            }

                            // Fails for a method that is neither async-like nor enumerable,
                            // because no MoveNext can be generated for it.
                            if (!AddInjectOurMoveNext(newTransformations, targetMethodDef))
                            {
                                RaiseAspectOrderingError(transformation, hasNonStateMachineAwareTransformationRefPoint, stateMachineInfo);
                                return false;
                            }
                        }

                        hasSubTransformation = true;
                    }
                }
                else // state machine-unaware advice
                {
                    // Only the first unaware advice met is recorded as the reference point and
                    // triggers a request for the original-method transformation.
                    if (!hasNonStateMachineAwareTransformation)
                    {
                        hasNonStateMachineAwareTransformation = true;

                        // remember the advice for detection of invalid advice ordering during loop step processing
                        hasNonStateMachineAwareTransformationRefPoint = transformation;

                        // if the original method transformation has not been added yet, do it now
                        if (!originalMethodTransformationAdded)
                        {
                            // Requested only if no earlier step has appended it; the request is
                            // appended right after the branch, below this advice.
                            originalMethodTransformation = getOriginalMethodTransformation();
                        }
                    }
                    
                    // Closing the group before appending this unaware advice puts the redirection
                    // between the aware advice and this one.
                    if (hasSubTransformation)
                    {
                        // if sub-transformation has been created, close it - then the advice may be added
                        AddRedirectionToStateMachine();
                        hasSubTransformation = false;
                    }

                    //the rest of original method is not a state machine anymore
                    isOriginalStateMachine = false;
                }
                
                // if the original method transformation has not been added yet, do it now
                if (originalMethodTransformation != null)
                {
                    // Runs after both branches. A transformation requested in either branch is
                    // appended just before the current advice, which places it after the advice in
                    // the final order.
                    AddOriginalMethodTransformation();
                }

                // add the advice to the list of transformations
                newTransformations.Add( transformation );
            }

            // if we're still working on sub-transformation, we may have to close it
            if (hasSubTransformation)
            {
                // A group still open after the walk, such as the one for a method whose advice is
                // all aware, is closed here.
                AddRedirectionToStateMachine();
            }

            // invoke state machine preprocessors
            for (int i = 0; i < stateMachinePreprocessors.Count; ++i)
            {
                // Preprocessors run in the order they were registered: the built-in ones first,
                // then advice preprocessors in walk order.
                stateMachinePreprocessors[i].Implement(stateMachineInfo);
            }

            // finalize state machine-aware methods
            if (newMethodTransformationWrapper != null)
            {
                // newMethodTransformationWrapper is non-null only if a group was opened on an
                // original state machine. Such a group is always closed while
                // isOriginalStateMachine is still true, so the state machine wrapper exists as
                // well.
                using (InstructionWriter instructionWriter = InstructionWriter.GetInstance())
                {
                    // restructure the state machine
                    IMoveNextBodyRestructureResult restructureResult
                        = this.RestructureMoveNextMethodBody(instructionWriter, stateMachineInfo, requiresCustomAwaiterCount, requiresAwaitedTask, requiresAwaitedMethod);

                    // A failed restructure returns false with preparedTransformations still null.
                    if (!restructureResult.Success)
                    {
                        return false;
                    }

                    //add original method body code (using CodeMappingContext on the state machine)
                    newMethodTransformationWrapper.SetInnerTransformation(
                        new InjectOriginalMethodBodyTransformation(this.Task, restructureResult.PrincipalBlock));

                    // add transformation that will use the restructured state machine
                    stateMachineTransformationWrapper.SetInnerTransformation(
                        new StateMachineTransformationInstance(this.Task, stateMachineInfo, restructureResult));
                }
            }

            // Restores the input order for the pass-through items, and puts each inserted item in
            // its intended place.
            newTransformations.Reverse();

            // add state machine post-processing if necessary
            if (stateMachinePostprocessors.Count > 0)
            {
                // Added only when an original state machine was met. It is appended after the
                // reversal so it comes after every other transformation.
                newTransformations.Add(
                    new StateMachinePostProcessingTransformation(
                        stateMachineInfo, stateMachinePostprocessors));
            }

            preparedTransformations = newTransformations;
            return true;
        }

        /// <summary>
        /// Determines whether the not supported advice ordering, which is resume-aware advice applied on method with state machines,
        /// where non-state machine advice has been applied on the same method body earlier.
        /// </summary>
        /// <param name="transformationOptions">Options of the newly added transformation.</param>
        /// <param name="hasNonStateMachineAwareTransformation">Indicates whether the method body already had non-state machine aware advice applied.</param>
        /// <param name="targetMethodDef">The target method definition.</param>
        /// <returns>
        /// <see langword="true"/> if applying the advice will result in not supported advice ordering; otherwise <see langword="false"/>.
        /// </returns>
        private bool IsUnsupportedYieldResumeOrdering(MethodBodyTransformationOptions transformationOptions,
            bool hasNonStateMachineAwareTransformation, MethodDefDeclaration targetMethodDef)
        {
            // All three conditions must hold. The check is repeated for each state machine-aware
            // advice, so it catches every resume-aware advice that follows an unaware one in the
            // walk.
            return (transformationOptions & MethodBodyTransformationOptions.YieldResumeAware) != 0 &&
                hasNonStateMachineAwareTransformation &&
                !this.semanticAdvisingHelper.IsEnumerableMethod(targetMethodDef);
        }

        /// <summary>
        /// Chooses the kickoff by method kind: async-like methods get the async kickoff, and all
        /// others get the enumerable kickoff.
        /// </summary>
        private void AddInjectOurKickoff(List<ITransformationInstance> newTransformations, MethodDefDeclaration originalTargetMethod)
        {
            bool isAsyncMethod = this.semanticAdvisingHelper.IsSupportedAsyncLikeMethod(originalTargetMethod);

            if (isAsyncMethod)
            {
                newTransformations.Add(this.injectAsyncKickoffTransformation.CreateInstance());
            }
            else
            {
                newTransformations.Add(this.injectEnumerableKickoffTransformation.CreateInstance());
            }
        }

        /// <summary>
        /// Unlike the kickoff selection, this has no fallback. It returns false when the method is
        /// neither async-like nor enumerable, and the caller turns that into an ordering error.
        /// </summary>
        private bool AddInjectOurMoveNext(List<ITransformationInstance> newTransformations, MethodDefDeclaration originalTargetMethod)
        {
            bool isAsyncMethod = this.semanticAdvisingHelper.IsSupportedAsyncLikeMethod(originalTargetMethod);
            bool isEnumerableMethod = this.semanticAdvisingHelper.IsEnumerableMethod(originalTargetMethod);

            if (isAsyncMethod)
            {
                newTransformations.Add(this.injectAsyncMoveNextTransformation.CreateInstance());
                return true;
            }
            else if (isEnumerableMethod)
            {
                newTransformations.Add(this.injectEnumerableMoveNextTransformation.CreateInstance());
                return true;
            }

            return false;
        }

        private void RaiseAspectOrderingError(
            IDependencyTransformationInstance transformation,
            IDependencyTransformationInstance conflictingTransformation,
            StateMachineInfo stateMachineInfo
        )
        {
            // The conflicting advice is named only when an unaware advice has been met; otherwise
            // the detail text is empty.
            string details = conflictingTransformation != null
                ? string.Format(CultureInfo.InvariantCulture,
                    " Conflicting advice: \"{0}\".",
                    conflictingTransformation.GetDisplayName())
                : string.Empty;

            // Writes error LA0145 against the state machine's public method, with the offending
            // advice's display name and the optional conflict detail as arguments.
            AspectWeaverMessageSource.Instance.Write(stateMachineInfo.PublicMethod, SeverityType.Error, "LA0145",
                stateMachineInfo.PublicMethod, transformation.GetDisplayName(), details);
        }

        /// <summary>
        /// Splits a plain method body into a principal block, a leave block and a next block. It
        /// mirrors RestructureMoveNextMethodBody without the state machine options.
        /// </summary>
        protected IMethodBodyRestructureResult RestructureRegularMethodBody(
            InstructionWriter writer,
            MethodDefDeclaration targetMethodDef
        )
        {
            IMethodBodyRestructurer<IMethodBodyRestructureResult> restructurer =
                targetMethodDef.CreateMethodBodyRestructurer(
                    MethodBodyRestructureOptions.CreateLeaveBlock
                    | MethodBodyRestructureOptions.CreateNextBlock
                );

            IMethodBodyRestructureResult restructureResult = restructurer.Restructure(writer);

            // The principal block is detached only on success, so a failed result leaves the body
            // as it was given to the restructurer.
            if (restructureResult.Success)
            {
                // move instruction block to the target method
                restructureResult.PrincipalBlock.Detach();
            }

            return restructureResult;
        }

        /// <summary>
        /// The flags passed in come from the walk in PrepareTransformations; each one adds an
        /// option, and the project setting adds another.
        /// </summary>
        protected IMoveNextBodyRestructureResult RestructureMoveNextMethodBody(
            InstructionWriter instructionWriter,
            StateMachineInfo stateMachineInfo,
            int customAwaitersCount,
            bool awaitedTaskRequired,
            bool awaitedMethodRequired
        )
        {
            // Starts with no options, so a method with no requirements is restructured with None,
            // or with only the project-level option.
            var moveNextMethodBodyRestructureOptions = AsyncMoveNextBodyRestructureOptions.None;

            if (awaitedTaskRequired)
            {
                moveNextMethodBodyRestructureOptions |= AsyncMoveNextBodyRestructureOptions.ExposeAwaitedTask;
            }

            if (awaitedMethodRequired)
            {
                moveNextMethodBodyRestructureOptions |= AsyncMoveNextBodyRestructureOptions.ExposeAwaitedMethod;
            }

            if (this.allowAwaitTaskAfterAsTask)
            {
                moveNextMethodBodyRestructureOptions |= AsyncMoveNextBodyRestructureOptions.AwaitTaskAfterAsTask;
            }

            // The custom awaiter count is passed as is; zero means no custom awaiters are
            // requested.
            var restructurer = stateMachineInfo.CreateMoveNextMethodBodyRestructurer(customAwaitersCount, moveNextMethodBodyRestructureOptions);

            IMoveNextBodyRestructureResult restructureResult = restructurer.Restructure(instructionWriter);

            // On success the detached MoveNext block can be moved elsewhere, and the debugging
            // symbols link the public method to MoveNext as a compiler-generated evolution of it.
            if (restructureResult.Success)
            {
                // move state machine's MoveNext method instruction block so it can be weaved into a regular new class
                restructureResult.PrincipalBlock.Detach();

                // add to symbols that the MoveNext method is a state-machine
                SymAspectModule.GetInstance(stateMachineInfo.PublicMethod.Module, true)
                    .Evolutions.Add(stateMachineInfo.PublicMethod, SymEvolutionKind.CompilerGenerated, stateMachineInfo.MoveNextMethod);
            }

            return restructureResult;
        }

        /// <summary>
        /// A placeholder whose real transformation is known only after restructuring.
        /// SetInnerTransformation must run before Implement, which only delegates.
        /// </summary>
        protected class MethodBodyTransformationInstanceWrapper : IMethodBodyTransformationInstance
        {
            /// <summary>
            /// Null until SetInnerTransformation is called.
            /// </summary>
            private IMethodBodyTransformationInstance innerTransformation;

            public void Implement(MethodBodyTransformationContext context)
            {
                this.innerTransformation.Implement(context);
            }

            public void SetInnerTransformation(IMethodBodyTransformationInstance innerTransformation)
            {
                this.innerTransformation = innerTransformation;
            }

            /// <summary>
            /// Reports no flags for itself, whatever transformation it wraps.
            /// </summary>
            public MethodBodyTransformationOptions GetOptions(MetadataDeclaration originalTargetElement, MethodSemantics semantic)
            {
                return MethodBodyTransformationOptions.None;
            }
        }

        /// <summary>
        /// Places the original instructions inside the body being woven. It either moves them, or
        /// copies them into another method body with arguments and the instance moved into locals.
        /// In both cases return instructions are redirected to the context's leave target.
        /// </summary>
        protected class InjectOriginalMethodBodyTransformation : IMethodBodyTransformationInstance
        {
            private readonly AspectInfrastructureTask task;
            private readonly InstructionBlock originalInstructionBlock;

            public InjectOriginalMethodBodyTransformation( AspectInfrastructureTask aspectInfrastructureTask, InstructionBlock originalInstructionBlock )
            {
                this.originalInstructionBlock = originalInstructionBlock;
                this.task = aspectInfrastructureTask;
            }

            public void Implement( MethodBodyTransformationContext context )
            {
                // Compares the method bodies that own the context block and the saved original
                // block; a different body requires translation, the same body only needs the block
                // moved.
                bool isDifferentMethodBody = context.InstructionBlock.MethodBody != this.originalInstructionBlock.MethodBody;

                if (isDifferentMethodBody)
                {
                    this.ImplementWhenDifferentMethodBody(context);
                }
                else
                {
                    this.ImplementWhenSameMethodBody(context);
                }
            }

            /// <summary>
            /// Builds a prologue block that saves the instance and each argument into locals. It
            /// then adds a translated copy of the original block, and when needed a finally block
            /// that writes by-ref arguments and a value-type instance back.
            /// </summary>
            private void ImplementWhenDifferentMethodBody(MethodBodyTransformationContext context)
            {
                LocalVariableSymbol instanceVariable;
                LocalVariableSymbol[] parameterVariables;

                using (InstructionWriter instructionWriter = InstructionWriter.GetInstance())
                {
                    InstructionBlock originalInstructionBlock;

                    if (context.InstructionBlock.MethodBody == this.originalInstructionBlock.MethodBody)
                    {
                        // Weave in the same instruction block.
                        context.InstructionBlock.MoveInstructionBlock(this.originalInstructionBlock);
                        originalInstructionBlock = this.originalInstructionBlock;
                    }
                    else
                    {
                        // The mapping tells how to reach the instance and arguments from the
                        // context method; its writer emits the loads and stores.
                        MethodMapping methodMapping = context.MethodMapping;

                        MethodMappingWriter methodMappingWriter = methodMapping.CreateWriter();

                        // Add an instruction block that will contain the code that we will weave in
                        InstructionBlock newInstructionBlock = context.InstructionBlock.AddChildBlock();
                        // The prologue sequence gets a hidden sequence point, so debuggers do not
                        // step through the copied locals.
                        InstructionSequence firstSequence = newInstructionBlock.AddInstructionSequence();

                        instructionWriter.AttachInstructionSequence(firstSequence);
                        instructionWriter.EmitSymbolSequencePoint(SymbolSequencePoint.Hidden);

                        // Static methods have no instance local. The translator then has a null
                        // instance variable, and so does the value-type write-back, which is
                        // skipped for static methods.
                        if (methodMapping.MethodMappingInformation.IsStatic)
                        {
                            instanceVariable = null;
                        }
                        else
                        {
                            // The instance is saved once into a local named "this", and the
                            // translated body reads it from there.
                            instanceVariable = context.InstructionBlock.DefineLocalVariable(context.MethodMapping.InstanceType, "this");
                            methodMappingWriter.EmitLoadInstance(true, instructionWriter);
                            instructionWriter.EmitInstructionLocalVariable(OpCodeNumber.Stloc, instanceVariable);
                        }

                        // Stays null, like parameterVariables, when there are no parameters. Per
                        // parameter it marks whether the translated code must load the local's
                        // address instead of its value.
                        bool[] takeAddressOfParameter = null;
                        bool hasOut = false;

                        if (methodMapping.MethodSignature.ParameterCount > 0)
                        {
                            parameterVariables = new LocalVariableSymbol[methodMapping.MethodSignature.ParameterCount];
                            takeAddressOfParameter = new bool[parameterVariables.Length];

                            for (int i = 0; i < parameterVariables.Length; i++)
                            {
                                ITypeSignature parameterType = context.MethodMapping.MethodSignature.GetParameterType(i);

                                // Pointer-typed parameters take one of two paths, depending on
                                // whether the mapping writer can load an argument address.
                                if (parameterType.IsPointer(true, out PointerTypeSignature pointerType))
                                {
                                    // When addresses can be loaded, the local has the parameter's
                                    // own type and holds the argument's address; it needs no
                                    // write-back.
                                    if (methodMappingWriter.CanLoadArgumentAddress)
                                    {
                                        parameterVariables[i] = context.InstructionBlock.DefineLocalVariable(parameterType,
                                            methodMapping.MethodMappingInformation.GetParameterName(i));
                                        methodMappingWriter.EmitLoadArgumentAddress(i, instructionWriter);
                                        instructionWriter.EmitInstructionLocalVariable(OpCodeNumber.Stloc, parameterVariables[i]);
                                    }
                                    else
                                    {
                                        // The parameter is out or ref
                                        parameterVariables[i] = context.InstructionBlock.DefineLocalVariable((pointerType == null) ? parameterType : pointerType.ElementType, methodMapping.MethodMappingInformation.GetParameterName(i));
                                        // Otherwise the argument goes into a local of the element
                                        // type. The parameter is marked for address loading and
                                        // later write-back, and hasOut requests the finally block.
                                        methodMappingWriter.EmitLoadArgument(i, instructionWriter);
                                        instructionWriter.EmitInstructionLocalVariable(OpCodeNumber.Stloc, parameterVariables[i]);

                                        takeAddressOfParameter[i] = true;
                                        hasOut = true;
                                    }
                                }
                                else
                                {
                                    // Ordinary parameters are copied by value, so writes by the
                                    // translated code go to the local.
                                    parameterVariables[i] = context.InstructionBlock.DefineLocalVariable(parameterType, methodMapping.MethodMappingInformation.GetParameterName(i));
                                    methodMappingWriter.EmitLoadArgument(i, instructionWriter);
                                    instructionWriter.EmitInstructionLocalVariable(OpCodeNumber.Stloc, parameterVariables[i]);
                                }
                            }
                        }
                        else
                        {
                            parameterVariables = null;
                        }

                        // Appends a nop only when the writer needs one, for instance so that the
                        // sequence is not left empty.
                        instructionWriter.EmitNopIfNecessary();

                        instructionWriter.DetachInstructionSequence();

                        // The translator maps argument and instance access in the source block to
                        // the locals created above, and maps generic arguments through the
                        // context's generic map.
                        using (MethodBodyTransformationTranslator translate = new(this.originalInstructionBlock,
                                   context.InstructionBlock.MethodBody,
                                   instanceVariable, parameterVariables, takeAddressOfParameter, context.MethodMapping.GenericMap))
                        {
                            originalInstructionBlock = translate.Translate();
                        }

                        // The translated block follows the prologue block inside the context
                        // block, so the locals are filled before any original code reads them.
                        context.InstructionBlock.AddChildBlock(originalInstructionBlock);

                        // The finally block is needed whenever locals may hold values the caller
                        // must see: by-ref arguments, or the copy of a value-type instance.
                        if (hasOut || (context.MethodMapping.IsValueType && !context.MethodMapping.MethodMappingInformation.IsStatic))
                        {
                            InstructionBlock assignOutBlock = context.InstructionBlock.AddChildBlock();

                            // Making it a finally handler means the write-back runs on every exit
                            // from the translated block, exceptions included.
                            originalInstructionBlock.AddExceptionHandlerFinally(assignOutBlock);

                            InstructionSequence lastSequence = assignOutBlock.AddInstructionSequence();

                            instructionWriter.AttachInstructionSequence(lastSequence);

                            instructionWriter.EmitSymbolSequencePoint(SymbolSequencePoint.Hidden);

                            if (hasOut)
                            {
                                for (int i = 0; i < takeAddressOfParameter.Length; i++)
                                {
                                    if (takeAddressOfParameter[i])
                                    {
                                        // Copies the loop index, because the lambda may run after
                                        // the loop variable has changed.
                                        int ordinal = i;

                                        methodMappingWriter.EmitStoreByRefArgument(
                                            i,
                                            instructionWriter1 =>
                                                instructionWriter1.EmitInstructionLocalVariable(OpCodeNumber.Ldloc,
                                                    parameterVariables[ordinal]),
                                            instructionWriter);
                                    }
                                }
                            }

                            // A value-type instance was copied into the "this" local. It is stored
                            // back through ldobj of that local, so changes made by the translated
                            // code reach the caller's instance.
                            if (context.MethodMapping.IsValueType && !context.MethodMapping.MethodMappingInformation.IsStatic)
                            {
                                methodMappingWriter.EmitStoreInstance(
                                    false,
                                    instructionWriter,
                                    instructionWriter1 =>
                                    {
                                        instructionWriter1.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, instanceVariable);
                                        instructionWriter1.EmitInstructionType(OpCodeNumber.Ldobj,
                                            context.MethodMapping.InstanceValueType);
                                    });
                            }

                            // Ends the finally handler; the sequence is detached before the writer
                            // is reused for return redirection.
                            instructionWriter.EmitInstruction(OpCodeNumber.Endfinally);
                            instructionWriter.DetachInstructionSequence();
                        }
                    }

                    // Redirect return instructions.
                    using (InstructionReader methodBodyReader = context.InstructionBlock.MethodBody.CreateInstructionReader())
                    {
                        // Return instructions in the woven block become branches to the leave
                        // target, with the value stored in the return value variable. The last
                        // argument marks whether either block lies in a protected region, where a
                        // leave is needed instead of a plain branch.
                        task.WeavingHelperInternal.RedirectReturnInstructions(
                            methodBodyReader,
                            instructionWriter,
                            originalInstructionBlock,
                            context.LeaveBranchTarget,
                            context.ReturnValueVariable,
                            this.originalInstructionBlock.IsProtected || originalInstructionBlock.IsProtected);
                    }
                }
            }

            /// <summary>
            /// The original block already belongs to this body, so it is only attached as a child
            /// and its returns are redirected; no locals or translation are involved.
            /// </summary>
            private void ImplementWhenSameMethodBody(MethodBodyTransformationContext context)
            {
                context.InstructionBlock.AddChildBlock(this.originalInstructionBlock);

                using (InstructionReader methodBodyReader = this.originalInstructionBlock.MethodBody.CreateInstructionReader())
                using (InstructionWriter instructionWriter = InstructionWriter.GetInstance())
                {
                    // Uses the protected state of the original block only, since no translated
                    // copy exists on this path.
                    this.task.WeavingHelperInternal.RedirectReturnInstructions(
                        methodBodyReader,
                        instructionWriter,
                        this.originalInstructionBlock,
                        context.LeaveBranchTarget,
                        context.ReturnValueVariable,
                        this.originalInstructionBlock.IsProtected);
                }
            }

            /// <summary>
            /// Reports no flags, so it never counts as state machine-aware.
            /// </summary>
            public MethodBodyTransformationOptions GetOptions(MetadataDeclaration originalTargetElement, MethodSemantics semantic)
            {
                return MethodBodyTransformationOptions.None;
            }
        }

        /// <summary>
        /// Copies instructions from one method body into another. Instance and argument access are
        /// rewritten to the locals prepared by InjectOriginalMethodBodyTransformation, and types,
        /// methods and fields are remapped through the generic map.
        /// </summary>
        protected class MethodBodyTransformationTranslator : MethodBodyTranslator
        {
            private readonly InstructionBlock sourceInstructionBlock;
            private readonly LocalVariableSymbol instanceVariable;
            private readonly LocalVariableSymbol[] parameterVariables;
            private readonly bool[] takeAddressOfParameterVariable;
            private readonly GenericMap genericMap;

            public MethodBodyTransformationTranslator(InstructionBlock sourceInstructionBlock,
                MethodBodyDeclaration targetMethodBody, LocalVariableSymbol instanceVariable,
                LocalVariableSymbol[] parameterVariables,
                bool[] takeAddressOfParameterVariable, GenericMap genericMap)
                : base(sourceInstructionBlock.MethodBody, targetMethodBody)
            {
                this.sourceInstructionBlock = sourceInstructionBlock;
                this.instanceVariable = instanceVariable;
                this.genericMap = genericMap;
                this.takeAddressOfParameterVariable = takeAddressOfParameterVariable;
                this.parameterVariables = parameterVariables;
            }

            /// <summary>
            /// Translates the whole source block given at construction; the caller adds the
            /// returned block to the target body.
            /// </summary>
            public InstructionBlock Translate()
            {
                return this.Translate(this.sourceInstructionBlock);
            }

            /// <summary>
            /// Marked parameters already live in a local reached by address. Taking the address of
            /// the parameter itself is therefore rejected, and other parameters yield the local's
            /// address.
            /// </summary>
            protected override void EmitLoadArgumentAddress(int index, InstructionWriter writer)
            {
                if (this.takeAddressOfParameterVariable[index])
                {
                    throw new InvalidOperationException("Cannot get the address of a ByRef parameter.");
                }

                writer.EmitInstructionLocalVariable(OpCodeNumber.Ldloca, this.parameterVariables[index]);
            }

            /// <summary>
            /// Writes to marked parameters are rejected; other parameters are stored into their
            /// local, which only the finally block copies back for marked ones.
            /// </summary>
            protected override void EmitStoreArgument(int index, InstructionWriter writer)
            {
                if (this.takeAddressOfParameterVariable[index])
                {
                    throw new InvalidOperationException("Cannot set the value of a ByRef parameter.");
                }

                writer.EmitInstructionLocalVariable(OpCodeNumber.Stloc, this.parameterVariables[index]);
            }

            /// <summary>
            /// Loads the saved "this" local. For a value-type instance that local holds a copy,
            /// which the finally block writes back.
            /// </summary>
            protected override void EmitLoadInstance(InstructionWriter writer)
            {
                writer.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, this.instanceVariable);
            }

            protected override void EmitLoadArgument(int index, InstructionWriter writer)
            {
                // A marked parameter is loaded as the address of its local, so code that
                // dereferences the by-ref argument reads and writes the local copy.
                if (this.takeAddressOfParameterVariable[index])
                {
                    writer.EmitInstructionLocalVariable(OpCodeNumber.Ldloca, this.parameterVariables[index]);
                }
                else
                {
                    writer.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, this.parameterVariables[index]);
                }
            }

            /// <summary>
            /// Applies the generic map to every type signature.
            /// </summary>
            protected override ITypeSignature Translate(ITypeSignature typeSignature)
            {
                return typeSignature.MapGenericArguments(this.genericMap);
            }

            /// <summary>
            /// Methods outside any generic instance are returned unchanged. Otherwise the method's
            /// generic context is composed with the map, and the definition is translated into the
            /// method's module and instantiated there.
            /// </summary>
            protected override IMethod Translate(IMethod method)
            {
                if (!method.IsGenericInstance && !method.DeclaringType.IsGenericInstance)
                {
                    return method;
                }

                GenericMap newGenericMap = method.GetGenericContext(GenericContextOptions.None).Apply(this.genericMap);
                return ((IGenericMethodDefinition)method.GetMethodDefinition().Translate(method.Module))
                    .GetGenericInstance(newGenericMap);
            }

            /// <summary>
            /// Unlike methods, fields have no shortcut: each one is rebuilt from its definition
            /// with the composed generic map.
            /// </summary>
            protected override IField Translate(IField field)
            {
                GenericMap newGenericMap = field.GetGenericContext(GenericContextOptions.None).Apply(this.genericMap);
                return field.GetFieldDefinition().Translate(field.Module).GetGenericInstance(newGenericMap);
            }
        }

        /// <summary>
        /// Performs postprocessing that requires fully-weaved state machine (usually when a continuation transformation is involved)
        /// </summary>
        protected class StateMachinePostProcessingTransformation : IMethodBodyTransformationInstance
        {
            /// <summary>
            /// The same list built by PrepareTransformations, so postprocessors run in registration
            /// order.
            /// </summary>
            private readonly StateMachineInfo stateMachineInfo;
            private readonly List<IStateMachinePostprocessor> postprocessors;

            public StateMachinePostProcessingTransformation(StateMachineInfo stateMachineInfo, List<IStateMachinePostprocessor> postprocessors)
            {
                this.stateMachineInfo = stateMachineInfo;
                this.postprocessors = postprocessors;
            }

            /// <summary>
            /// Ignores the context and runs each postprocessor against the captured state machine
            /// info.
            /// </summary>
            public void Implement(MethodBodyTransformationContext context)
            {
                for (int i = 0; i < this.postprocessors.Count; i++)
                {
                    this.postprocessors[i].Implement(this.stateMachineInfo);
                }
            }

            public MethodBodyTransformationOptions GetOptions(MetadataDeclaration originalTargetElement, MethodSemantics semantic)
            {
                return MethodBodyTransformationOptions.None;
            }
        }

        /// <summary>
        /// Preprocessor that invokes the StateMachineInfo.FixUp method
        /// </summary>
        private class StateMachineFixUpPreprocessor : IStateMachinePreprocessor
        {
            /// <summary>
            /// Kept so FixUp receives the project that owns the state machine.
            /// </summary>
            private readonly IProject project;

            public StateMachineFixUpPreprocessor(IProject project)
            {
                this.project = project;
            }

            public void Implement(StateMachineInfo stateMachineInfo)
            {
                stateMachineInfo.FixUp(this.project);
            }
        }

        /// <summary>
        /// Postprocessor that resets the state to its initial value (usually -1)
        /// This is required so that the state machine doesn't get invoked multiple times in a chain
        /// when an async transformation or similar last aspect got invoked even though there are
        /// still more continuation transformations in the chain to be invoked after returning to our
        /// method (PL-3577)
        /// </summary>
        private class StateMachineStateResetPostprocessor : IStateMachinePostprocessor
        {
            /// <summary>
            /// Emits a reset of the state field; per the summary, the reset target is usually -1.
            /// </summary>
            public void Implement(StateMachineInfo stateMachineInfo)
            {
                stateMachineInfo.EmitStateReset();
            }
        }
    }
}
