/*
 * Weaves transformations by moving a method's original body into a new private method and giving
 * the target a freshly built body. It also moves the compiler's state-machine attribute to the new
 * method, re-links an async state machine's kickoff method, and notifies every
 * INotifyMoveMethodBodyService of the move. The new body is a root block with a hidden prologue,
 * an empty implementation block and an epilogue that returns the return local. The original-body
 * wrapper is then filled with an InvokeMethodInterception that calls the moved method, and the
 * shared method-body pipeline weaves into the implementation block.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Collections;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.CodeWeaver;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility.AspectWeaving;
using PostSharp.Sdk.Extensibility.Compilers;
using PostSharp.Sdk.Extensibility.Tasks;
using PostSharp.Sdk.Utilities;
using PostSharp.Reflection;
using System.Runtime.CompilerServices;
using PostSharp.Sdk.Binary.Debug;

namespace PostSharp.Sdk.AspectInfrastructure.TransformationPipelines
{
    internal class MoveMethodBodyTransformationPipeline : MethodBodyTransformationPipeline
    {
        /// <summary>
        /// Per-module lookups, created once through the module cache.
        /// </summary>
        private class Assets
        {
            public readonly ITypeSignature StateMachineAttributeType;

            public Assets(ModuleDeclaration module)
            {
                // This resolves to null when StateMachineAttribute cannot be found, and the
                // attribute move below is then skipped.
                this.StateMachineAttributeType = module.Cache.GetType(typeof(StateMachineAttribute), BindingOptions.DontThrowException);                
            }
        }

        public MoveMethodBodyTransformationPipeline(AspectInfrastructureTask task) : base(task)
        {
        }

        /// <summary>
        /// Returns false when preparation fails; otherwise it returns the result of the shared
        /// pipeline.
        /// </summary>
        public override bool ExecutePipeline(MetadataDeclaration targetElement, IDependencyTransformationInstance[] transformations, PipelineTransversalState state, MethodSemantics semantic)
        {
            ModuleDeclaration module = this.Task.Project.Module;
            var assets = module.Cache.GetItem(() => new Assets(module));

            MethodDefDeclaration targetMethodDef = (MethodDefDeclaration)targetElement;

            MethodDefDeclaration newMethod;
            InstructionBlock implementationBlock;
            InstructionSequence returnSequence;
            LocalVariableSymbol returnVariable;

            MethodBodyTransformationInstanceWrapper originalMethodTransformationWrapper = null;

            // Create method copy.
            Func<MethodBodyTransformationInstanceWrapper> InstantiateOriginalMethodTransformer = () =>
                                                                    {
                                                                        originalMethodTransformationWrapper =
                                                                            new MethodBodyTransformationInstanceWrapper
                                                                                ();
                                                                        return originalMethodTransformationWrapper;
                                                                    };

            List<ITransformationInstance> preparedTransformations;
            bool success = PrepareTransformations(targetMethodDef, semantic, transformations, InstantiateOriginalMethodTransformer, out preparedTransformations);

            if (!success)
                return false;

            using (InstructionWriter writer = InstructionWriter.GetInstance())
            {
                // Queried before the body is detached, while the target still owns its original
                // body.
                StateMachineInfo stateMachineInfo = this.Task.Project.GetService<ICompilerAdapterService>(true)
                   .GetStateMachineInfo(targetMethodDef);

                // Create another method on the same type. It will contain the original method body.

                newMethod = new MethodDefDeclaration()
                                      {
                                          Name =
                                              targetMethodDef.DeclaringType.Methods.GetUniqueName(
                                                  DebuggerSpecialNames.GetDeclarationSpecialName("OriginalMethod", targetMethodDef.Name,
                                                                                    DebuggerSpecialDeclarationKind.
                                                                                        Other) + "{0}" ),
                                          Attributes = MethodAttributes.HideBySig | MethodAttributes.Private,
                                          OriginalDeclaration = targetMethodDef
                                      };
                // An instance method needs the HasThis calling convention so that argument 0 stays
                // `this`, as the moved IL expects.
                if (targetMethodDef.IsStatic)
                    newMethod.Attributes |= MethodAttributes.Static;
                else
                    newMethod.CallingConvention = CallingConvention.HasThis;

                targetMethodDef.DeclaringType.Methods.Add(newMethod);

                // Generic parameters are cloned and added before the signature is copied, so
                // parameter types can refer to them; constraints are translated into the new
                // module.
                foreach (GenericParameterDeclaration genericParameter in targetMethodDef.GenericParameters)
                {
                    GenericParameterDeclaration newParameter = genericParameter.Clone(newMethod.Module);
                    newMethod.GenericParameters.Add(newParameter);
                    newParameter.Constraints.AddRangeClonedTranslated(genericParameter.Constraints, newMethod.Module);
                }

                newMethod.ReturnParameter = ParameterDeclaration.CreateReturnParameter(targetMethodDef.ReturnParameter.ParameterType);
                newMethod.Parameters.AddRangeCloned(targetMethodDef.Parameters);

                // The body object is detached from the target before being attached to the copy,
                // so one body never belongs to two methods.
                MethodBodyDeclaration originalBody = targetMethodDef.MethodBody;
                targetMethodDef.MethodBody = null;

                newMethod.MethodBody = originalBody;

                // Only the first custom attribute whose constructor's type is assignable to
                // StateMachineAttribute is moved. It follows the body, because the state machine
                // now belongs to the moved method.
                if (assets.StateMachineAttributeType != null)
                {
                    CustomAttributeDeclaration stateMachineAttribute = null;
                    foreach (CustomAttributeDeclaration customAttribute in targetMethodDef.CustomAttributes)
                    {
                        if (customAttribute.Constructor.DeclaringType.IsAssignableTo(assets.StateMachineAttributeType))
                        {
                            stateMachineAttribute = customAttribute;
                            break;
                        }
                    }

                    if (stateMachineAttribute != null)
                    {
                        targetMethodDef.CustomAttributes.Remove(stateMachineAttribute);
                        newMethod.CustomAttributes.Add(stateMachineAttribute);
                    }
                }

                // For an async method whose public entry is this target, MoveNext's kickoff method
                // is redirected to the copy when async stepping info exists. Without that info, a
                // recoverable error is reported instead of throwing.
                if (stateMachineInfo.Kind == StateMachineKind.AsyncMethod && stateMachineInfo.PublicMethod == targetMethodDef)
                {
                    // This is an async method and we observed its public method.

                    // Attach the new method as kickoff method to the MoveNext method.
                    MethodBodyDeclaration moveNextBody = stateMachineInfo.MoveNextMethod.MethodBody;
                    AsyncSteppingInfo steppingInfo = moveNextBody.OriginalAsyncSteppingInfo;
                    if (steppingInfo != null)
                        moveNextBody.StateMachineKickoffMethod = newMethod;
                    else
                        ((IDebugRecoverableErrorObserver)module).OnRecoverableError(
                            "Method {0} does not have a AsyncMethodBodyDebugInfo.",
                            stateMachineInfo.MoveNextMethod);

                }


                // Create a new body for the method.
                targetMethodDef.MethodBody = new MethodBodyDeclaration();
                // Resulting layout of the new body: a prologue child block, then the
                // implementation block that transformations fill, then an epilogue block holding
                // the return sequence.
                targetMethodDef.MethodBody.RootInstructionBlock = targetMethodDef.MethodBody.CreateInstructionBlock();
                InstructionBlock block = targetMethodDef.MethodBody.RootInstructionBlock.AddChildBlock(null, NodePosition.After, null);
                InstructionSequence prologueNop = block.AddInstructionSequence(null, NodePosition.After, null);
                writer.AttachInstructionSequence(prologueNop);
                writer.EmitSymbolSequencePoint(SymbolSequencePoint.Hidden);
                // This is necessary for Silverlight code coverage. Only the initial sequence point is taken into account.
                writer.EmitInstruction(OpCodeNumber.Nop);
                writer.DetachInstructionSequence();

                implementationBlock = targetMethodDef.MethodBody.RootInstructionBlock.AddChildBlock(null, NodePosition.After, null);
                InstructionBlock epilogueBlock = targetMethodDef.MethodBody.RootInstructionBlock.AddChildBlock(null, NodePosition.After, null);
                returnSequence = epilogueBlock.AddInstructionSequence(null, NodePosition.After, null);

                writer.AttachInstructionSequence(returnSequence);
                writer.EmitSymbolSequencePoint(SymbolSequencePoint.Hidden);
                // For a non-void method, the epilogue returns a local that woven code stores into;
                // locals are zero-initialized, so the local has a default value before any store.
                if (!targetMethodDef.ReturnParameter.ParameterType.IsIntrinsic(IntrinsicType.Void))
                {
                    targetMethodDef.MethodBody.InitLocalVariables = true;
                    returnVariable =
                        targetMethodDef.MethodBody.RootInstructionBlock.DefineLocalVariable(
                            targetMethodDef.ReturnParameter.ParameterType, DebuggerSpecialNames.GetReturnValueVariableName( targetMethodDef.Domain ));
                    writer.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, returnVariable);
                }
                else
                {
                    // For a void method, the epilogue is just `ret`, and no return variable is
                    // passed on.
                    returnVariable = null;
                }
                writer.EmitInstruction(OpCodeNumber.Ret);
                writer.DetachInstructionSequence();
            }
            // Every registered service is told about the move from the target to the copy.
            foreach (INotifyMoveMethodBodyService moveMethodBodyService in this.Task.Project.GetServices<INotifyMoveMethodBodyService>())
            {
                moveMethodBodyService.MoveMethodBody(targetMethodDef, newMethod);
            }


            // Assign to ORiginalMethodTransformationWrapper a transformation that invokes the moved method.
            originalMethodTransformationWrapper.SetInnerTransformation(
                new InvokeMethodInterception(this, false, newMethod, newMethod.GetGenericContext( GenericContextOptions.None ), newMethod.DeclaringType));

            CanonicalMethodMapping canonicalMapping = CanonicalMethodMapping.Create(Task, targetMethodDef);
            // Woven code goes into the implementation block, and the pipeline's return target is
            // the epilogue sequence that returns returnVariable.
            return ExecuteMethodBodyTransformationPipeline(
               targetMethodDef,
               targetElement,
               semantic,
               implementationBlock,
               preparedTransformations.ToArray(),
                canonicalMapping, 
                returnVariable, returnSequence, 
                ((MethodDefDeclaration)targetElement).DeclaringType,
                state);
            
        }
    }
}
