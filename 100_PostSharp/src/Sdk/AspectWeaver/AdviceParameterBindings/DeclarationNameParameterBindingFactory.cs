/*
 * Binds a string advice parameter to the name of the target declaration, emitted as a string
 * literal. Validate requires the parameter type to fit string. EmitLoadParameter reads the
 * DeclarationNameAttribute to choose between the bare name and the declaring type's reflection
 * name joined to it with a dot.
 */
using PostSharp.Aspects.Advices;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeWeaver;

namespace PostSharp.Sdk.AspectWeaver.AdviceParameterBindings
{
    class DeclarationNameParameterBindingFactory : AdviceParameterBindingFactory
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
            public Binding(DeclarationNameParameterBindingFactory.Group parent, AdviceInfo adviceInfo, ParameterDeclaration parameter,
                           AdviceParameterAttribute attribute)
                : base(parent, adviceInfo, parameter, attribute)
            {

            }

            public override bool Validate()
            {
                // The string intrinsic is taken from the parameter's own module cache.
                if (!this.VerifyParameterType(this.Parameter.Module.Cache.GetIntrinsic(IntrinsicType.String))) return false;

                return base.Validate();
            }

            public override void EmitLoadParameter(ref AdviceParameterBindingEmitContext context)
            {
                // The cast assumes this binding was created for DeclarationNameAttribute.
                DeclarationNameAttribute attribute = (DeclarationNameAttribute)this.Attribute;
                // The type-qualified form needs a member, so a declaration that is not an IMember
                // falls back to the bare name even when IncludeTypeName is set; for example, a
                // member Save on type Ns.Repo gives "Ns.Repo.Save", and otherwise "Save".
                if (context.TargetDeclaration is IMember member && attribute.IncludeTypeName)
                {
                    context.InstructionWriter.EmitInstructionString(OpCodeNumber.Ldstr, member.DeclaringType.GetReflectionName() + "." + member.Name);
                }
                else
                {
                    context.InstructionWriter.EmitInstructionString(OpCodeNumber.Ldstr, context.TargetDeclaration.Name);
                }
            }
        }
    }
}
