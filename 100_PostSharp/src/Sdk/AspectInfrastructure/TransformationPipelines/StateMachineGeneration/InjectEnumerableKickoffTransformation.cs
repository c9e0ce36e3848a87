/*
 * Rewrites an iterator's kickoff method so that its original body moves into a copied target
 * method, and its call site instead builds a generated state machine nested in the declaring type.
 * Implement drives the steps in order: copy the method, have IteratorStateMachineGenerator create
 * the type, its constructor, fields and empty MoveNext, add the CreateCopy and call-target
 * overrides, emit the kickoff code, and finally register a redirection into MoveNext. Mappings
 * built from the kickoff's generic parameters bind the original method's arguments and receiver to
 * the state machine's 'instance' and 'arguments' fields. Base-class fields used by the
 * state-machine transformation are looked up per module in Assets.
 */
using PostSharp.Sdk.AspectInfrastructure.TransformationPipelines.StateMachineGeneration.Iterator;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility.Compilers;
using System;
using System.Collections.Generic;

namespace PostSharp.Sdk.AspectInfrastructure.TransformationPipelines.StateMachineGeneration
{
    /// <summary>
    /// Factory for per-method transformation instances; it holds the task and the module-level
    /// field lookups that the instances share.
    /// </summary>
    class InjectEnumerableKickoffTransformation
    {
        private readonly Assets assets;

        public AspectInfrastructureTask Task { get; }

        public InjectEnumerableKickoffTransformation(AspectInfrastructureTask task)
        {
            this.Task = task;
            // Assets is obtained through the module's cache, and the lambda builds it from the
            // module, so the base-class field lookups are tied to the module rather than to each
            // method.
            this.assets = task.Project.Module.Cache.GetItem(() => new Assets(task.Project.Module));
        }
        public IMethodBodyTransformationInstance CreateInstance()
        {
            return new InjectEnumerableKickoffTransformationInstance(this);
        }

        /// <summary>
        /// Performs the rewrite for one kickoff method; all shared state comes from the parent.
        /// </summary>
        private class InjectEnumerableKickoffTransformationInstance : IMethodBodyTransformationInstance
        {
            private readonly InjectEnumerableKickoffTransformation parent;

            public InjectEnumerableKickoffTransformationInstance(InjectEnumerableKickoffTransformation injectEnumerableKickoffTransformation)
            {
                parent = injectEnumerableKickoffTransformation;
            }

            public void Implement(MethodBodyTransformationContext context)
            {
                // The kickoff method is the iterator whose body is being replaced; the cast
                // expects the target element to be a method definition.
                MethodDefDeclaration kickoffMethod = context.OriginalTargetElement as MethodDefDeclaration;

                // The original body is copied into targetMethod. The returned redirection leads
                // into that copy and later becomes the EnumerableTerminatingRedirection of the
                // state-machine context.
                var (redirectionToTargetMethod, targetMethod) = CopyThisMethod(kickoffMethod);

                IteratorStateMachineGenerator generator = new IteratorStateMachineGenerator(kickoffMethod, targetMethod);
                // Must run before any other generator call, because it sets the created type that
                // CreateCreateCopy and CreateCallTarget add their overrides to.
                GeneratedIteratorStateMachine references = generator.CreateEnumerableStateMachine();

                // genericMap splits the state machine's generic parameters back into
                // declaring-type and method parts, so the mappings below can express the kickoff's
                // generic parameters in the state machine's terms.
                GenericMap genericMap = CreateMapTransformingMethodToTypeArgs(references.Type);

                CanonicalMethodMapping kickoffMethodGenericMapping = CanonicalMethodMapping.Create(parent.Task, kickoffMethod);
                // Both mappings share the same kickoff mapping, state machine type, generic map
                // and fields, so MoveNext and CreateCopy read the receiver and arguments from the
                // same 'instance' and 'arguments' fields.
                GeneratedMoveNextMethodMapping moveNextMethodMapping = new GeneratedMoveNextMethodMapping(kickoffMethodGenericMapping, references.Type, genericMap, references.InstanceField, references.ArgumentsField);
                CreateCopyMethodMapping createCopyMethodMapping = new CreateCopyMethodMapping(kickoffMethodGenericMapping, references.Type, genericMap, references.InstanceField, references.ArgumentsField);
                // Adds the CreateCopy and call-target overrides to the state machine; the call
                // target invokes the copied method through the MoveNext mapping.
                generator.CreateCreateCopy(references, createCopyMethodMapping);
                generator.CreateCallTarget(moveNextMethodMapping);

                // The kickoff method now only creates the state machine and returns it.
                EmitCallsiteCode(context, references);

                // Registered last, once the state machine type and all its members exist.
                RedirectToMoveNext(context, kickoffMethod, references, redirectionToTargetMethod, moveNextMethodMapping);
            }

            /// <summary>
            /// Splits createdType's generic parameters by position. The first ones, as many as the
            /// declaring type has, go to the map's first list and the remainder go to its second.
            /// Example: for C&lt;T&gt;.M&lt;U&gt;() the state machine has two parameters, so with
            /// one declaring-type parameter the lists are [parameter 0] and [parameter 1]. A
            /// non-generic kickoff in a non-generic type gives two empty lists.
            /// </summary>
            private GenericMap CreateMapTransformingMethodToTypeArgs(TypeDefDeclaration createdType)
            {
                TypeDefDeclaration declaringType = createdType.DeclaringType;

                int declaringTypeGpsCount = declaringType.GenericParameters.Count;
                int methodGpsCount = createdType.GenericParameters.Count - declaringTypeGpsCount;

                List<ITypeSignature> methodGpsList = new List<ITypeSignature>(declaringTypeGpsCount);
                List<ITypeSignature> declaringTypeGpsList = new List<ITypeSignature>(methodGpsCount);

                for (int i = 0; i < declaringTypeGpsCount; i++)
                {
                    methodGpsList.Add(createdType.GenericParameters[i]);
                }
                for (int i = 0; i < methodGpsCount; i++)
                {
                    declaringTypeGpsList.Add(createdType.GenericParameters[declaringTypeGpsCount + i]);
                }
                GenericMap map = new GenericMap(createdType.Module, methodGpsList, declaringTypeGpsList);

                return map;
            }

            private void RedirectToMoveNext(MethodBodyTransformationContext context, MethodDefDeclaration kickoffMethod, GeneratedIteratorStateMachine references, MethodBodyTransformationRedirection redirectionToTargetMethod, GeneratedMoveNextMethodMapping moveNextMethodMapping)
            {
                // The yieldValue, state and isDisposing fields belong to the open generic base
                // class, so each is instantiated over the element map to refer to it on this
                // particular state machine.
                StateMachineInfo stateMachineInfo = new GeneratedEnumerableStateMachineInfo(
                    kickoffMethod, 
                    references.Type, 
                    parent.assets.BaseStateMachineYieldField.GetGenericInstance(references.ElementMapWithinStateMachine),
                    references.InstanceField.Name,
                    parent.assets.BaseStateMachineStateField.GetGenericInstance(references.ElementMapWithinStateMachine),
                    parent.assets.BaseStateMachineIsDisposingField.GetGenericInstance(references.ElementMapWithinStateMachine));

                var moveNextMethod = references.MoveNext;

                // This redirects the code to the created type
                var newCall = new MethodBodyTransformationRedirection(
                    moveNextMethod.PrincipalBlock,
                    moveNextMethod.ReturnSequence,
                    moveNextMethodMapping,
                    moveNextMethod.ReturnVariable);

                // A new Int32 local named 'flow' is defined in MoveNext's principal block and
                // handed to the state-machine context.
                var flowLocalVariable = moveNextMethod.PrincipalBlock.DefineLocalVariable(kickoffMethod.Module.Cache.GetIntrinsic(IntrinsicType.Int32), "flow");

                // Most constructor arguments are null; the terminating redirection and the element
                // map are assigned right after.
                var stateMachineContext = new StateMachineTransformationContext(stateMachineInfo, flowLocalVariable, null, null, null, null, null, null, 0, null);
                // EnumerableTerminatingRedirection points at the copied original body obtained
                // from CopyThisMethod.
                stateMachineContext.EnumerableTerminatingRedirection = redirectionToTargetMethod;

                stateMachineContext.ElementMapWithinStateMachine = references.ElementMapWithinStateMachine;
                newCall.StateMachineRedirection = new StateMachineRedirection(stateMachineContext);

                context.AddRedirection(newCall);
            }

            private (MethodBodyTransformationRedirection redirection, MethodDefDeclaration targetMethod) CopyThisMethod(MethodDefDeclaration kickoffMethod)
            {
                // Delegates to the shared helper; the tuple pairs the redirection into the copy
                // with the copy itself.
                return StateMachineGenerationHelper.CreateRedirectionToCopiedMethod(parent.Task, kickoffMethod);
            }

            /// <summary>
            /// Appends a new instruction sequence to the kickoff's block. The sequence builds the
            /// state machine, stores the kickoff's arguments and instance into it, puts it into the
            /// return-value variable and branches to the leave target, so the method returns the
            /// state machine without running the original body.
            /// </summary>
            private void EmitCallsiteCode(MethodBodyTransformationContext context, GeneratedIteratorStateMachine references)
            {
                var originalMethod = context.InstructionBlock.MethodBody.Method;

                var instructionSequence = context.InstructionBlock.AddInstructionSequence();

                using (var writer = InstructionWriter.GetInstance())
                {
                    writer.AttachInstructionSequence(instructionSequence);

                    // Inside the kickoff method the state machine type is instantiated with the
                    // kickoff's own generic parameters, in the same order the generator declared
                    // them.
                    GenericMap mapFromKickoffToStateMachine = CreateMapFromKickoffToStateMachine(originalMethod);

                    LocalVariableSymbol stateMachine =
                        StateMachineGenerationHelper.EmitStateMachineInstantiation(mapFromKickoffToStateMachine, writer, context.InstructionBlock, references.Constructor);
                    // context.MethodMapping supplies the kickoff's arguments and receiver, which
                    // are written into the new object's 'arguments' and 'instance' fields.
                    StateMachineGenerationHelper.EmitLoadArgumentsAndInstance(context.MethodMapping, writer, stateMachine, references.ArgumentsField, references.InstanceField, mapFromKickoffToStateMachine);
                    writer.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, stateMachine);
                    writer.EmitInstructionLocalVariable(OpCodeNumber.Stloc, context.ReturnValueVariable);
                    writer.EmitBranchingInstruction(OpCodeNumber.Br, context.LeaveBranchTarget);

                    writer.DetachInstructionSequence();
                }
            }

            /// <summary>
            /// Lists the declaring type's generic parameters followed by the method's, all as type
            /// arguments, because the state machine type carries both as type parameters in that
            /// order. Example: for C&lt;T&gt;.M&lt;U&gt;() the state machine is instantiated as
            /// SM&lt;T, U&gt;.
            /// </summary>
            private static GenericMap CreateMapFromKickoffToStateMachine(MethodDefDeclaration kickoffMethod)
            {
                var declaringType = kickoffMethod.DeclaringType;
                var typeGpsMap = new List<ITypeSignature>(declaringType.GenericParameters.Count + kickoffMethod.GenericParameters.Count);
                foreach (var gp in declaringType.GenericParameters)
                {
                    typeGpsMap.Add(gp);
                }
                foreach (var mgp in kickoffMethod.GenericParameters)
                {
                    typeGpsMap.Add(mgp);
                }

                // The method-argument list is null because the state machine type has no method
                // generic parameters.
                var mapFromKickoffToStateMachine = new GenericMap(kickoffMethod.Module, typeGpsMap, null);
                return mapFromKickoffToStateMachine;
            }

            /// <summary>
            /// No extra options are requested for this transformation.
            /// </summary>
            public MethodBodyTransformationOptions GetOptions(MetadataDeclaration originalTargetElement, MethodSemantics semantic)
            {
                return MethodBodyTransformationOptions.None;
            }
        }

        /// <summary>
        /// Acts as container for fields from other assemblies
        /// </summary>
        private class Assets
        {
            public readonly IField BaseStateMachineYieldField;
            public readonly IField BaseStateMachineStateField;
            public readonly IField BaseStateMachineIsDisposingField;

            public Assets(ModuleDeclaration module)
            {
                // Looks up the open generic base class and its fields by name. Each field belongs
                // to the open type and is instantiated per state machine in RedirectToMoveNext.
                var baseTaskStateMachine = (IGenericTypeDefinition)module.FindType(typeof(Aspects.Internals.StateMachine.BaseGeneratedIteratorStateMachine<>));

                this.BaseStateMachineYieldField = module.FindField(baseTaskStateMachine, "yieldValue");
                this.BaseStateMachineStateField = module.FindField(baseTaskStateMachine, "state");
                this.BaseStateMachineIsDisposingField = module.FindField(baseTaskStateMachine, "isDisposing");
            }
        }
    }
}
