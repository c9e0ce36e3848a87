/*
 * Binds an [AwaitedTask] advice parameter, which is allowed only on OnMethodYieldAdvice, to the
 * local that holds the task being awaited inside the state machine. The factory creates a Group
 * for each advice group, and each Binding reads a module-wide Assets object from the module cache.
 * Validate checks the advice kind and that the parameter type fits Task before running the base
 * checks. EmitLoadParameter pushes the AwaitedTaskVariable local from the state machine
 * transformation context.
 */
using PostSharp.Aspects.Advices;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeWeaver;
using PostSharp.Sdk.Utilities;
using System;
using System.Threading.Tasks;

namespace PostSharp.Sdk.AspectWeaver.AdviceParameterBindings
{
    class AwaitedTaskParameterBindingFactory : AdviceParameterBindingFactory
    {
        public override AdviceParameterBindingGroup CreateGroup(AdviceGroup adviceGroup)
        {
            return new Group(this, adviceGroup);
        }

        class Group : AdviceParameterBindingGroup
        {

            public Group(AdviceParameterBindingFactory parent, AdviceGroup adviceGroup)
                : base(parent, adviceGroup)
            {
            }

            public override AdviceParameterBinding CreateInstance(AdviceInfo adviceInfo, ParameterDeclaration parameter,
                                                                  AdviceParameterAttribute attribute)
            {
                return new Binding(this, adviceInfo, parameter, attribute);
            }
        }

        class Binding : AdviceParameterBinding
        {
            readonly Assets assets;

            public Binding(AdviceParameterBindingGroup parent, AdviceInfo adviceInfo, ParameterDeclaration parameter,
                           AdviceParameterAttribute attribute)
                : base(parent, adviceInfo, parameter, attribute)
            {
                ModuleDeclaration module = this.Parent.AdviceGroup.AdviceWeaver.AspectWeaver.Module;

                // The Assets lookup runs once per module; later bindings reuse the cached
                // instance.
                this.assets = module.Cache.GetItem(() => new Assets(module));
            }

            public override bool Validate()
            {
                // The advice type is compared with OnMethodYieldAdvice as resolved in the weaved
                // module, with no translation into the advice type's module.
                if (!this.assets.OnMethodYieldAdviceType.Equals(this.AdviceInfo.AdviceType))
                {
                    // LA0151 names the attribute, the offending member and the advice kind that is
                    // allowed; validation stops here.
                    AspectWeaverMessageSource.Instance.Write(MessageLocation.Of(this.AdviceInfo.TargetElement.ParentMember),
                        SeverityType.Error, "LA0151", "[AwaitedTask]", this.AdviceInfo.TargetElement.ParentMember,
                        "OnMethodYieldAdvice");
                    return false;
                }

                // The parameter must fit System.Threading.Tasks.Task as found in the weaved
                // module.
                if (!this.VerifyParameterType(this.assets.TaskType)) return false;

                return base.Validate();
            }

            public override void EmitLoadParameter(ref AdviceParameterBindingEmitContext context)
            {
                // Only a load is emitted; the local itself is owned by the state machine
                // transformation context.
                context.InstructionWriter.EmitInstructionLocalVariable(OpCodeNumber.Ldloc,
                    context.StateMachineTransformationContext.AwaitedTaskVariable);
            }
        }

        /// <summary>
        /// Signatures for the allowed advice type and the expected parameter type, resolved once
        /// per module.
        /// </summary>
        class Assets
        {
            public readonly ITypeSignature OnMethodYieldAdviceType;
            public readonly ITypeSignature TaskType;

            public Assets(ModuleDeclaration module)
            {
                this.OnMethodYieldAdviceType = module.FindType(typeof(OnMethodYieldAdvice));
                this.TaskType = module.FindType(typeof(Task));
            }
        }
    }
}
