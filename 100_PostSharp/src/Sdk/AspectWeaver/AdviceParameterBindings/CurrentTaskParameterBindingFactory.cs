/*
 * Binds an advice parameter of type Task to the task returned by an async method. Initialize
 * stores the module, a cached Assets set of resolved types and methods, and the compiler adapter
 * service; each Group passes the factory on to its bindings so they can use these fields. Validate
 * accepts only advices whose type is assignable to OnMethodBoundaryAdvice and parameters of type
 * Task. Emission asks the compiler adapter about the target's state machine. When the target is an
 * async method built with AsyncTaskMethodBuilder or its generic form, the code reads that
 * builder's Task property; in every other case it loads null.
 */
#region

using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver.SemanticAdvising;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Compilers;
using PostSharp.Sdk.User.ErrorManagement;
using static PostSharp.Sdk.User.Metrics;
using PostSharp.Sdk.Utilities;

#endregion

namespace PostSharp.Sdk.AspectWeaver.AdviceParameterBindings
{
    /// <summary>
    /// Class specific to the <see cref="CurrentTaskParameterBindingFactory"/> group.
    /// </summary>
    internal class CurrentTaskParameterBindingFactory : AdviceParameterBindingFactory
    {
        /// <summary>
        /// Set in Initialize; the Validate and EmitLoadParameter methods of each binding read this
        /// field and the two below it, so Initialize must run first.
        /// </summary>
        private Assets assets;
        private ICompilerAdapterService compilerAdapterService;
        private ModuleDeclaration module;

        public override AdviceParameterBindingGroup CreateGroup(AdviceGroup adviceGroup)
        {
            return new Group(this, adviceGroup);
        }

        public override void Initialize(Project project)
        {
            base.Initialize(project);
            this.module = project.Module;
            // Fetched through the module cache; the lambda builds a new Assets only when the cache
            // has none.
            this.assets = this.module.Cache.GetItem(() => new Assets(this.module));
            this.compilerAdapterService = project.GetServiceChecked<ICompilerAdapterService>();
        }

        private class Group : AdviceParameterBindingGroup
        {
            private CurrentTaskParameterBindingFactory parent;

            public Group(CurrentTaskParameterBindingFactory parent, AdviceGroup group)
                : base(parent, group)
            {
                // Kept as the concrete factory type so bindings can reach its private fields.
                this.parent = parent;
            }

            public override AdviceParameterBinding CreateInstance(AdviceInfo adviceInfo, ParameterDeclaration parameter, AdviceParameterAttribute attribute)
            {
                return new Binding(this.parent, this, adviceInfo, parameter, attribute);
            }
        }

        private class Binding : AdviceParameterBinding
        {
            private CurrentTaskParameterBindingFactory parent;

            public Binding(CurrentTaskParameterBindingFactory parent, AdviceParameterBindingGroup group, AdviceInfo adviceInfo, ParameterDeclaration parameter,
                           AdviceParameterAttribute attribute)
                : base(group, adviceInfo, parameter, attribute)
            {
                this.parent = parent;
            }

            public override bool Validate()
            {
                // The advice type is translated into this module before the assignability test so
                // it compares against the locally resolved OnMethodBoundaryAdvice; on failure
                // LA0151 is reported at the member that contains the target.
                if (!this.AdviceInfo.AdviceType.TranslateType(this.parent.module).IsAssignableTo(this.parent.assets.OnMethodBoundaryAdviceType))
                {
                    AspectWeaverMessageSource.Instance.Write(MessageLocation.Of(this.AdviceInfo.TargetElement.ParentMember), SeverityType.Error, "LA0151",
                                                             "[CurrentTask]", this.AdviceInfo.TargetElement.ParentMember,
                                                             "advices derived from OnMethodBoundaryAdvice");
                    return false;
                }

                // Runs only after the advice-kind check passes, so an advice with both faults
                // reports just LA0151.
                if (!VerifyParameterType(this.parent.assets.TaskType))
                {
                    return false;
                }

                return base.Validate();
            }

            public override void EmitLoadParameter(ref AdviceParameterBindingEmitContext context)
            {
                // The lookup uses the method definition behind the target, so a generic method
                // instance is resolved to its definition.
                StateMachineInfo stateMachineInfo = this.parent.compilerAdapterService.GetStateMachineInfo(((IMethod)context.TargetDeclaration).GetMethodDefinition());

                InstructionWriter instructionWriter = context.InstructionWriter;
                // Every state-machine kind other than an async method using a task builder,
                // including a method with no state machine, gives the advice a null Task.
                if (stateMachineInfo.Kind != StateMachineKind.AsyncMethodUsingAsyncTaskMethodBuilder)
                {
                    instructionWriter.EmitInstruction(OpCodeNumber.Ldnull);
                    return;
                }

                // The builder field's generic definition is compared, so a field of type
                // AsyncTaskMethodBuilder<int> matches the open AsyncTaskMethodBuilder<> handle.
                ITypeSignature builderType = stateMachineInfo.AsyncMethodBuilderField.FieldType;
                if (builderType.GetTypeDefinition().Equals(this.parent.assets.GenericAsyncTaskMethodBuilderType))
                {
                    // The builder is a value type, so its field address is loaded and get_Task is
                    // called on the field in place rather than on a copy; get_Task is instantiated
                    // with the builder's generic context, so for AsyncTaskMethodBuilder<int> it
                    // yields a Task<int>.
                    instructionWriter.EmitInstruction(OpCodeNumber.Ldarg_0);
                    instructionWriter.EmitInstructionField(OpCodeNumber.Ldflda, stateMachineInfo.AsyncMethodBuilderField.GetCanonicalGenericInstance());
                    instructionWriter.EmitInstructionMethod(OpCodeNumber.Call, parent.assets.GenericAsyncTaskMethodBuilderGetTaskMethod.GetGenericInstance(((IGeneric)builderType).GetGenericContext(GenericContextOptions.None)));
                }
                else if (builderType.GetTypeDefinition().Equals(this.parent.assets.AsyncTaskMethodBuilderType))
                {
                    // Same pattern for the non-generic builder, whose get_Task needs no
                    // instantiation.
                    instructionWriter.EmitInstruction(OpCodeNumber.Ldarg_0);
                    instructionWriter.EmitInstructionField(OpCodeNumber.Ldflda, stateMachineInfo.AsyncMethodBuilderField.GetCanonicalGenericInstance());
                    instructionWriter.EmitInstructionMethod(OpCodeNumber.Call, parent.assets.AsyncTaskMethodBuilderGetTaskMethod);
                }
                else
                {
                    // Also taken when a builder type could not be resolved, since comparing
                    // against a null asset never matches.
                    instructionWriter.EmitInstruction(OpCodeNumber.Ldnull);
                }
            }
        }

        /// <summary>
        /// Resolved types and methods shared by every binding of the module; the two builder types
        /// and their get_Task methods may be null.
        /// </summary>
        private class Assets
        {
            public readonly ITypeSignature OnMethodBoundaryAdviceType;
            public readonly ITypeSignature TaskType;

            public readonly INamedType AsyncTaskMethodBuilderType;
            public readonly INamedType GenericAsyncTaskMethodBuilderType;

            public readonly IMethod AsyncTaskMethodBuilderGetTaskMethod;
            public readonly IGenericMethodDefinition GenericAsyncTaskMethodBuilderGetTaskMethod;

            public Assets(ModuleDeclaration module)
            {
                this.OnMethodBoundaryAdviceType = module.FindType(typeof(OnMethodBoundaryAdvice));
                this.TaskType = module.FindType(typeof(System.Threading.Tasks.Task));

                // DontThrowException lets resolution return null when the module cannot bind the
                // type; the get_Task lookup is then skipped and its field stays null.
                this.AsyncTaskMethodBuilderType = (INamedType)module.FindType(typeof(AsyncTaskMethodBuilder), BindingOptions.DontThrowException);

                if (this.AsyncTaskMethodBuilderType != null)
                {
                    this.AsyncTaskMethodBuilderGetTaskMethod = module.FindMethod(this.AsyncTaskMethodBuilderType, "get_Task");
                }

                this.GenericAsyncTaskMethodBuilderType = (INamedType)module.FindType(typeof(AsyncTaskMethodBuilder<>), BindingOptions.DontThrowException);

                if (this.GenericAsyncTaskMethodBuilderType != null)
                {
                    this.GenericAsyncTaskMethodBuilderGetTaskMethod = module.FindMethod(this.GenericAsyncTaskMethodBuilderType, "get_Task");
                }
            }
        }
    }
}
