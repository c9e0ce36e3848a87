/*
 * Finds every method referenced from other assemblies that returns Task or Task<T>, and
 * instruments each call to them so the returned task is handed to
 * TaskInstrumentationHelper.TrackTask. Execute gathers the matching method references and gives
 * them to a PostSharp weaver along with an Advice object. The weaver invokes the advice just after
 * each matching call site. The advice emits IL that passes the returned task and the called
 * method's MethodInfo to TrackTask.
 */
using System.Collections.Generic;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeWeaver;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility;

namespace PostSharp.Patterns.Diagnostics.Weaver
{
    internal class TaskInstrumentationTask : Task
    {
        public override bool Execute()
        {
            Task task = this;

            ModuleDeclaration module = task.Project.Module;

            // OnlyExisting lookups return null when the module never references these types, so
            // the check below returns true without weaving anything.
            ITypeSignature taskType = module.FindType(typeof(System.Threading.Tasks.Task), BindingOptions.OnlyExisting);
            TypeDefDeclaration taskOfTType = module.FindType(typeof(System.Threading.Tasks.Task<>), BindingOptions.OnlyExisting)?.GetTypeDefinition();

            if (taskOfTType == null || taskType == null)
            {
                return true;
            }

            List<MethodDefDeclaration> taskReturningMethods = new List<MethodDefDeclaration>();
            // Only method references on types from referenced assemblies are scanned; methods
            // defined in this module are never collected.
            foreach (AssemblyRefDeclaration assemblyRef in module.AssemblyRefs)
            {
                foreach (var typeReft in assemblyRef.TypeRefs)
                {
                    foreach (var methodRef in typeReft.MethodRefs)
                    {
                        // A return type of Task matches directly; Task<int> matches because it is
                        // a generic instance whose definition is Task<>.
                        if (methodRef.Signature.ReturnType.MatchesReference(taskType)
                            || (methodRef.Signature.ReturnType.IsGenericInstance &&
                                methodRef.Signature.ReturnType.GetTypeDefinition().MatchesReference(taskOfTType)))
                        {
                            // Special-name methods, such as property getters and constructors, are
                            // excluded.
                            if ((methodRef.Attributes & (System.Reflection.MethodAttributes.SpecialName | System.Reflection.MethodAttributes.RTSpecialName)) == 0) 
                                taskReturningMethods.Add(methodRef.GetMethodDefinition());
                        }
                    }
                }
            }

            using (PostSharp.Sdk.CodeWeaver.Weaver weaver = new PostSharp.Sdk.CodeWeaver.Weaver(task.Project))
            {
                Advice advice = new Advice(module);
                // AfterCall places the advice right after each call to a collected method, when
                // the returned task sits on the evaluation stack.
                weaver.AddMethodLevelAdvice(advice, null, JoinPointKinds.AfterCall, taskReturningMethods);   
                weaver.Weave();
            }
            return true;
        }

        private class Advice : IAdvice
        {
            private readonly IMethod trackTaskMethod;
            private readonly ITypeSignature methodInfoType;

            public Advice(ModuleDeclaration module)
            {
                this.methodInfoType = module.FindType(typeof(System.Reflection.MethodInfo));
                this.trackTaskMethod = module.FindMethod(
                    (INamedType)module.FindType(typeof(TaskInstrumentationHelper)), "TrackTask");
            }

            bool IAdvice.RequiresWeave(WeavingContext context)
            {
                return true;
            }

            void IAdvice.Weave(WeavingContext context, InstructionBlock block)
            {
                var instructionSequence = block.AddInstructionSequence(null, NodePosition.After, null);
                var writer = context.InstructionWriter;
                writer.AttachInstructionSequence(instructionSequence);

                // Duplicating the returned task leaves the caller its own copy after TrackTask
                // receives the duplicate.
                writer.EmitInstruction(OpCodeNumber.Dup);
                // Loads the runtime reflection object for the called method and casts it to
                // MethodInfo before calling TrackTask.
                ReflectionObjectBuilder.MethodBase.EmitLoadRuntimeReflectionObject((MetadataDeclaration) context.InstructionReader.CurrentInstruction.MethodOperand, null, writer);
                writer.EmitInstructionType(OpCodeNumber.Castclass, this.methodInfoType);
                writer.EmitInstructionMethod(OpCodeNumber.Call, this.trackTaskMethod);                

                // Stops writing into the sequence that was placed after the call instruction.
                writer.DetachInstructionSequence();
            }

            int IAdvice.Priority
            {
                get { return 0; }
            }
        }
    }
}
