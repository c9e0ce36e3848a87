/*
 * Redirects calls to logging methods on Logger to their overloads that take a trailing CallerInfo
 * pointer, filling that value with the calling method and source position. Execute resolves the
 * CallerInfo type and constructor and pairs each pointer-taking overload with its same-named
 * sibling. It then registers this task as InsteadOfCall advice on those siblings. Weave rewrites
 * each such call site, reading the mapping that Execute must fill before weaving starts.
 */
using System;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.CodeActivities;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.CodeWeaver;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Collections;
using PostSharp.Patterns.Diagnostics.Contexts;
using System.Reflection;
using System.Collections.Generic;
using MethodBase = System.Reflection.MethodBase;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Compilers;
using PostSharp.Sdk.Utilities;
using PostSharp.Sdk.Extensibility.Tasks;

namespace PostSharp.Patterns.Diagnostics.Weaver.Logging 
{
    public class AddCallerInfoTask : Task, IAdvice
    {
        /// <summary>
        /// Keys are the Logger methods matched at call sites; values are the overloads ending in a
        /// CallerInfo pointer, translated into the woven module.
        /// </summary>
        private readonly Dictionary<MethodDefDeclaration, IMethod> methodMapping = new Dictionary<MethodDefDeclaration, IMethod>();

        private ITypeSignature callerInfoType;
        private IMethod callerInfoConstructor;
        private ICompilerAdapterService compilerAdapterService;

    
        public override bool Execute()
        {
            compilerAdapterService = this.Project.GetService<ICompilerAdapterService>(true);
            ModuleDeclaration module = this.Project.Module;

            callerInfoType = module.FindType(typeof(CallerInfo));
            var runtimeTypeHandleType = module.FindType(typeof(RuntimeTypeHandle));
            // Only the first parameter is checked; Weave pushes type token, name, file, line and
            // column, so the chosen constructor must accept them in that order.
            callerInfoConstructor = module.FindMethod
                ( (INamedType) callerInfoType, ".ctor", 
                    m => m.Parameters[0].ParameterType.Equals(runtimeTypeHandleType)
                );


            var loggerType = module.FindType(typeof(Logger)).GetTypeDefinition();
            var callerInfoPointerType = new PointerTypeSignature(loggerType.Module.FindType(typeof(CallerInfo)), true);

            foreach (MethodDefDeclaration method in loggerType.Methods)
            {
                // The count check keeps methods with no parameters from indexing position -1.
                if (method.Parameters.Count > 0 &&
                    method.Parameters[method.Parameters.Count - 1].ParameterType.Equals(callerInfoPointerType) )
                {
                    MethodDefDeclaration withoutCallerInfo =
                        loggerType.FindMethod(method.Name,
                                              new MethodSignature(method, 0, 1)).Method;

                    // Translate gives a reference usable from the woven module rather than from
                    // Logger's own module.
                    methodMapping[withoutCallerInfo] = method.Translate(this.Project.Module);
                }
            }
            

            PostSharp.Sdk.CodeWeaver.Weaver weaver = new PostSharp.Sdk.CodeWeaver.Weaver(this.Project);
            // Every call in the module to a mapped key is handed to IAdvice.Weave.
            weaver.AddMethodLevelAdvice(this, null, JoinPointKinds.InsteadOfCall,
                                        this.methodMapping.Keys);
            weaver.Weave();

        
            return true;

        }

        bool IAdvice.RequiresWeave(WeavingContext context)
        {
            return true;
        }

        void IAdvice.Weave(WeavingContext context, InstructionBlock block)
        {
            // The added local must start zeroed before its address is taken.
            context.Method.MethodBody.InitLocalVariables = true;

            IMethod callee = context.InstructionReader.CurrentInstruction.MethodOperand;

            // The map is keyed by definitions, so a generic call is looked up by its definition
            // and re-instantiated below with the call site's generic arguments.
            IMethod targetMethod = methodMapping[callee.GetMethodDefinition()];
            
            if (callee.IsGenericInstance)
            {
            	targetMethod = ((IGenericMethodDefinition) targetMethod).GetGenericInstance( 
            		callee.GetGenericContext( GenericContextOptions.None )
	        	);

			}

            // For async or iterator methods this names the user-visible method rather than the
            // generated state machine body.
            var stateMachineInfo = compilerAdapterService.GetStateMachineInfo(context.Method);


            var callerVariable = block.DefineLocalVariable(this.callerInfoType, DebuggerSpecialNames.GetVariableSpecialName("callerInfo"));
            var blockBeforeCurrentInstruction = block.AddInstructionSequence(null, NodePosition.After, null);

            InstructionWriter writer = context.InstructionWriter;
            writer.AttachInstructionSequence(blockBeforeCurrentInstruction);

            // Loading the local's address and calling the constructor initializes CallerInfo in
            // place.
            writer.EmitInstructionLocalVariable(OpCodeNumber.Ldloca, callerVariable);
            writer.EmitInstructionType(OpCodeNumber.Ldtoken, stateMachineInfo.PublicMethod.DeclaringType);
            writer.EmitInstructionString(OpCodeNumber.Ldstr, stateMachineInfo.PublicMethod.Name);

            var info = context.InstructionReader.CurrentInstruction.LastSymbolSequencePoint;
            // With no sequence point, or a hidden one, the file is null and line and column are 0.
            if (info != null && !info.IsHidden)
            {
                writer.EmitInstructionString(OpCodeNumber.Ldstr, info.SourceDocument.FileName);
                writer.EmitInstructionInt32(OpCodeNumber.Ldc_I4, info.StartLine);
                writer.EmitInstructionInt32(OpCodeNumber.Ldc_I4, info.StartColumn);
            }
            else
            {
                writer.EmitInstruction(OpCodeNumber.Ldnull);
                writer.EmitInstruction(OpCodeNumber.Ldc_I4_0);
                writer.EmitInstruction(OpCodeNumber.Ldc_I4_0);
            }

            writer.EmitInstructionMethod(OpCodeNumber.Call, this.callerInfoConstructor);
           
            // The original call's arguments are already on the stack; this address becomes the
            // extra trailing argument of the target overload.
            writer.EmitInstructionLocalVariable(OpCodeNumber.Ldloca, callerVariable);
            writer.EmitInstructionMethod(OpCodeNumber.Call, targetMethod);

            writer.DetachInstructionSequence();

        }

        int IAdvice.Priority
        {
            get { return 0; }
        }
    }
}
