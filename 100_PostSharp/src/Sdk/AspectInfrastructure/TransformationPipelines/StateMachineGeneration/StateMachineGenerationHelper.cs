#if ROSLYN

using PostSharp.Reflection;
using PostSharp.Sdk.AspectInfrastructure.CompileTime;
using PostSharp.Sdk.AspectInfrastructure.TransformationPipelines.TemplateInfrastructure.ControlFlow.Pipeline;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Utilities;
using System;
using DebuggerSpecialVariableKind = PostSharp.Sdk.Utilities.DebuggerSpecialVariableKind;

namespace PostSharp.Sdk.AspectInfrastructure.TransformationPipelines.StateMachineGeneration
{
    internal static class StateMachineGenerationHelper
    {
        /// <summary>
        /// Emits a CALL instruction into <see cref="InstructionWriter"/> to invoke the target method on the original instance.
        /// </summary>
        public static void CallTargetMethod(InstructionWriter instructionWriter, MethodDefDeclaration calledMethod, GenericMap callWithMap, MethodMapping callsiteMapping)
        {
            var callsiteMappingWriter = callsiteMapping.CreateWriter();

            if (!callsiteMapping.MethodMappingInformation.IsStatic)
            {
                // Push the instance if the target method is not static.
                callsiteMappingWriter.EmitLoadInstance(true, instructionWriter);
            }

            // Push all arguments
            for (var i = 0; i < calledMethod.Parameters.Count; i++)
            {
                var parameterKind = callsiteMapping.MethodMappingInformation.GetParameterKind(i);

                if (parameterKind.IsByRefParameter())
                    callsiteMappingWriter.EmitLoadArgumentAddress(i, instructionWriter);
                else
                    callsiteMappingWriter.EmitLoadArgument(i, instructionWriter);
            }

            // Push CALL *target method*.
            instructionWriter.EmitInstructionMethod(OpCodeNumber.Call, calledMethod.GetGenericInstance(callWithMap));
        }

        public static LocalVariableSymbol EmitStateMachineInstantiation(GenericMap map, InstructionWriter writer, InstructionBlock instructionBlock,
                                                                        MethodDefDeclaration createdConstructor)
        {
            var createdInstanceType = createdConstructor.DeclaringType.GetGenericInstance(map);
            var variable =
                instructionBlock.DefineLocalVariable(createdInstanceType,
                                                     DebuggerSpecialNames.GetVariableSpecialName(
                                                         "newStateMachine",
                                                         Sdk.Utilities.DebuggerSpecialVariableKind.ShortLived));
            writer.EmitInstructionMethod(OpCodeNumber.Newobj, createdConstructor.GetGenericInstance(map));
            writer.EmitInstructionLocalVariable(OpCodeNumber.Stloc, variable);
            return variable;
        }

        /// <summary>
        /// Emits statements loading arguments and storing them into local variable created with
        /// <see cref="EmitStateMachineInstantiation"/>. Also loads the instance.
        /// </summary>
        public static void EmitLoadArgumentsAndInstance(
            MethodMapping methodMapping,
            InstructionWriter instructionWriter,
            LocalVariableSymbol stateMachineVariable,
            FieldDefDeclaration argumentsFieldDef,
            FieldDefDeclaration instanceFieldDef,
            GenericMap moveNextToKickoffGenericMap)
        {
            var argumentsWriter = ArgumentsWriter.GetArgumentsWriter(methodMapping, 0, 0);

            var methodMappingWriter = methodMapping.CreateWriter();

            //  <post-sharp-state-machine-var>.argumentsField = new Arguments(<arg-0>, <arg-1>, .....);
            instructionWriter.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, stateMachineVariable);

            if (!argumentsWriter.HasLoadArgumentsAction)
                argumentsWriter.EmitCreateArguments(methodMappingWriter, instructionWriter);

            argumentsWriter.EmitLoadArguments(instructionWriter);

            instructionWriter.EmitInstructionField(OpCodeNumber.Stfld,  argumentsFieldDef.GetGenericInstance(moveNextToKickoffGenericMap));

            // <post-sharp-state-machine-var>.instanceField = this;
            instructionWriter.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, stateMachineVariable);
            methodMappingWriter.EmitLoadInstance(false, instructionWriter);
            instructionWriter.EmitInstructionField(OpCodeNumber.Stfld, instanceFieldDef.GetGenericInstance(moveNextToKickoffGenericMap));
        }

        /// <summary>
        /// Creates a new target method By copying the specified template method.
        /// </summary>
        private static MethodDefDeclaration CopyMethodWithoutBody(MethodDefDeclaration templateMethod)
        {
            MethodDefDeclaration kickoffMethod = new MethodDefDeclaration
            {
                Name = templateMethod.DeclaringType.Methods.GetUniqueName(DebuggerSpecialNames.GetDeclarationSpecialName("TargetMethod", templateMethod.Name, DebuggerSpecialDeclarationKind.Other) + "{0}"),
                Attributes = System.Reflection.MethodAttributes.HideBySig | System.Reflection.MethodAttributes.Private,
                OriginalDeclaration = templateMethod
            };

            if (templateMethod.IsStatic)
                kickoffMethod.Attributes |= System.Reflection.MethodAttributes.Static;
            else
                kickoffMethod.CallingConvention = CallingConvention.HasThis;

            templateMethod.DeclaringType.Methods.Add(kickoffMethod);

            foreach (GenericParameterDeclaration generic in templateMethod.GenericParameters)
            {
                GenericParameterDeclaration clonedGeneric = generic.Clone(kickoffMethod.Module);
                kickoffMethod.GenericParameters.Add(clonedGeneric);
                clonedGeneric.Constraints.AddRangeClonedTranslated(generic.Constraints, kickoffMethod.Module);
            }

            kickoffMethod.ReturnParameter = ParameterDeclaration.CreateReturnParameter(templateMethod.ReturnParameter.ParameterType);

            kickoffMethod.Parameters.AddRangeCloned(templateMethod.Parameters);

            return kickoffMethod;
        }

        /// <summary>
        /// Creates a new target method By copying the specified template method,
        /// create a redirection to it.
        /// </summary>
        public static (MethodBodyTransformationRedirection,  MethodDefDeclaration) CreateRedirectionToCopiedMethod(AspectInfrastructureTask task, MethodDefDeclaration templateMethod)
        {
            using InstructionWriter instructionWriter = InstructionWriter.GetInstance();

            CreatedEmptyMethod createdMethod = CreateNextTargetMethod(instructionWriter, templateMethod);
            MethodDefDeclaration method = createdMethod.MethodDeclaration;
            MethodMapping mapping = CanonicalMethodMapping.Create(task, method);

            MethodBodyTransformationRedirection redirection =
                new(createdMethod.PrincipalBlock,
                                                                     createdMethod.ReturnSequence, mapping,
                                                                     createdMethod.ReturnVariable);

            return (redirection, method);
        }


        /// <summary>
        /// Copies a specified method and adds it to the declaring type of the method.
        /// </summary>
        public static CreatedEmptyMethod CreateNextTargetMethod(InstructionWriter instructionWriter, MethodDefDeclaration templateMethod)
        {
            var hostMethod = CopyMethodWithoutBody(templateMethod);
            return CreateModifiableMethodBody(instructionWriter, hostMethod);
        }

        /// <summary>
        /// Adds an empty <see cref="MethodBodyDeclaration"/> to a <see cref="MethodDefDeclaration"/>:
        /// initializes the <b>return</b> variable and the <b>ret</b> instruction.
        /// </summary>
        /// <param name="hostMethod">The <see cref="MethodDefDeclaration"/> that will ultimately host
        /// the method body.</param>
        public static CreatedEmptyMethod CreateModifiableMethodBody(InstructionWriter instructionWriter, MethodDefDeclaration hostMethod)
        {
            hostMethod.MethodBody = new MethodBodyDeclaration();
            InstructionBlock currentBlock = hostMethod.MethodBody.RootInstructionBlock = hostMethod.MethodBody.CreateInstructionBlock();

            // Create an empty block to insert code BEFORE if needed.
            InstructionBlock beforeBlock = currentBlock.AddChildBlock(null, NodePosition.After, null);
            instructionWriter.AttachInstructionSequence(beforeBlock.AddInstructionSequence(null, NodePosition.After, null));
            
            instructionWriter.EmitSymbolSequencePoint(SymbolSequencePoint.Hidden);
            instructionWriter.EmitInstruction(OpCodeNumber.Nop);
            instructionWriter.DetachInstructionSequence();

            // The principal block, which contains the main part of the generated method.
            InstructionBlock principalBlock = currentBlock.AddChildBlock(null, NodePosition.After, null);
            InstructionBlock destroyBlock = currentBlock.AddChildBlock(null, NodePosition.After, null);
            var returnSequence = destroyBlock.AddInstructionSequence(null, NodePosition.After, null);
            instructionWriter.AttachInstructionSequence(returnSequence);
            instructionWriter.EmitSymbolSequencePoint(SymbolSequencePoint.Hidden);


            LocalVariableSymbol returnVariable;
            if (!hostMethod.ReturnParameter.ParameterType.IsIntrinsic(IntrinsicType.Void))
            {
                hostMethod.MethodBody.InitLocalVariables = true;
                returnVariable =
                    currentBlock.DefineLocalVariable(hostMethod.ReturnParameter.ParameterType,
                                                     DebuggerSpecialNames.GetReturnValueVariableName(
                                                         hostMethod.Domain));

                instructionWriter.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, returnVariable);
            }
            else
                returnVariable = null;

            instructionWriter.EmitInstruction(OpCodeNumber.Ret);
            instructionWriter.DetachInstructionSequence();

            return new CreatedEmptyMethod(hostMethod, principalBlock, returnVariable, returnSequence);
        }
    }
}
#endif
