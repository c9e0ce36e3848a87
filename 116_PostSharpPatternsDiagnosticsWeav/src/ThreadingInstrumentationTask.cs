/*
 * Weaves a registration call after each call to a referenced method that returns Task or Task<T>,
 * so the returned task and the called method's MethodInfo reach TaskInfoRegistry.RegisterMethod.
 * Execute scans the module's assembly references for such method references, skips special-name
 * members, and gives the list to a code weaver with one shared Advice. At each call site the
 * advice duplicates the returned task, loads the callee's reflection object, casts it to
 * MethodInfo and emits the registration call.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using PostSharp.Patterns.Diagnostics.Backends.Xml.Filters;
using PostSharp.Patterns.Diagnostics.Custom;
using PostSharp.Sdk;
using static PostSharp.Sdk.AspectWeaver.ReflectionObjectBuilder;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeWeaver;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Options;
using PostSharp.Sdk.Extensibility.Tasks;
using TaskInfoRegistry = PostSharp.Patterns.Diagnostics.ThreadingInstrumentation.TaskInfoRegistry;

namespace PostSharp.Patterns.Diagnostics.Weaver
{
    internal class ThreadingInstrumentationTask : PostSharp.Sdk.Extensibility.Task
    {
        #region Methods

        public override bool Execute()
        {
            ModuleDeclaration module = this.Project.Module;
            // DontThrowException makes a missing type come back as null instead of failing, which
            // the check below relies on.
            ITypeSignature taskType = module.FindType(typeof(System.Threading.Tasks.Task), BindingOptions.DontThrowException);
            TypeDefDeclaration taskGenericType = module.FindType(typeof(Task<>), BindingOptions.DontThrowException)?.GetTypeDefinition();

            if (taskGenericType == null || taskType == null)
            {
                // The framework assembly version does not provide TPL.
                return true;
            }

            List<MethodDefDeclaration> startMethods = new List<MethodDefDeclaration>();

            foreach (AssemblyRefDeclaration assemblyRef in module.AssemblyRefs)
            {
                foreach (TypeRefDeclaration typeRef in assemblyRef.TypeRefs)
                {
                    foreach (MethodRefDeclaration methodRef in typeRef.MethodRefs)
                    {
                        // Task<T> is matched through its generic definition, so Task<int> and
                        // Task<string> both qualify.
                        if (methodRef.Signature.ReturnType.MatchesReference(taskType)
                           || (methodRef.Signature.ReturnType.IsGenericInstance && methodRef.Signature.ReturnType.GetTypeDefinition().MatchesReference(taskGenericType)))
                        {
                            // Members flagged SpecialName or RTSpecialName, such as constructors
                            // or property getters, are excluded even when they return a task.
                            if ((methodRef.Attributes & (MethodAttributes.SpecialName | MethodAttributes.RTSpecialName)) == 0)
                            {
                                // Each reference is resolved to its definition, which is the form
                                // the weaver takes as a target.
                                startMethods.Add(methodRef.GetMethodDefinition());
                            }
                        }
                    }
                }
            }

            using (PostSharp.Sdk.CodeWeaver.Weaver weaver = new PostSharp.Sdk.CodeWeaver.Weaver(this.Project))
            {
                Advice advice = new Advice(module);

                // AfterCall with these target elements places the advice after call sites of the
                // listed methods.
                weaver.AddMethodLevelAdvice(advice, pointcut: null, kinds: JoinPointKinds.AfterCall, targetElements: startMethods);
                weaver.Weave();
            }

            return true;
        }

        #endregion

        private class Advice : IAdvice
        {
            /// <summary>
            /// Resolved once in the constructor and reused at every join point the weaver visits.
            /// </summary>
            private readonly IMethod trackTaskMethod;

            private readonly ITypeSignature methodInfoType;

            public Advice(ModuleDeclaration module)
            {
                this.methodInfoType = module.FindType(typeof(MethodInfo));
                this.trackTaskMethod = module.FindMethod((INamedType)module.FindType(typeof(TaskInfoRegistry)), nameof(TaskInfoRegistry.RegisterMethod));
            }

            bool IAdvice.RequiresWeave(WeavingContext context)
            {
                // Every targeted join point is woven, with no per-site filtering.
                return true;
            }

            void IAdvice.Weave(WeavingContext context, InstructionBlock block)
            {
                InstructionSequence instructionSequence = block.AddInstructionSequence();
                InstructionWriter writer = context.InstructionWriter;

                writer.AttachInstructionSequence(instructionSequence);
                // Dup copies the task left on the stack by the call, so one copy is passed on
                // while another stays for the caller.
                writer.EmitInstruction(OpCodeNumber.Dup);

                // The operand of the call being woven is the callee, so its own reflection object
                // is pushed.
                PostSharp.Sdk.AspectWeaver.ReflectionObjectBuilder.MethodBase.EmitLoadRuntimeReflectionObject((MetadataDeclaration) context.InstructionReader.CurrentInstruction.MethodOperand, null, writer);

                writer.EmitInstructionType(OpCodeNumber.Castclass, this.methodInfoType);
                writer.EmitInstructionMethod(OpCodeNumber.Call, this.trackTaskMethod);
                writer.DetachInstructionSequence();
            }

            int IAdvice.Priority => 0;
        }
    }
}
