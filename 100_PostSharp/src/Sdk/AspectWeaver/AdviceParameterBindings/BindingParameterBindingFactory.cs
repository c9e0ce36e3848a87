/*
 * Binds an advice parameter to the value of a static binding field. The factory creates a Group
 * for each advice group. Validate rejects by-ref parameters after the base checks.
 * MatchTargetContext requires context.BindingType and checks the parameter type against it with an
 * empty generic map. EmitLoadParameter then emits ldsfld for context.BindingField.
 */
using System;
using PostSharp.Aspects.Advices;
using PostSharp.Reflection;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeWeaver;

namespace PostSharp.Sdk.AspectWeaver.AdviceParameterBindings
{
    class BindingParameterBindingFactory : AdviceParameterBindingFactory
    {
        public override AdviceParameterBindingGroup CreateGroup(AdviceGroup adviceGroup)
        {
            return new Group(this, adviceGroup);
        }

        private class Group : AdviceParameterBindingGroup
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

        private sealed class Binding : AdviceParameterBinding
        {
      
            public override bool Validate()
            {
                if (!base.Validate())
                    return false;

                // A by-ref parameter fails validation here without any message being written.
                if (this.Parameter.ParameterType.IsByRef())
                    return false; 

                return true;
            }

            public Binding(AdviceParameterBindingGroup parent, AdviceInfo adviceInfo, ParameterDeclaration parameter,
                           AdviceParameterAttribute attribute)
                : base(parent, adviceInfo, parameter, attribute)
            {


            }

            public override AdviceParameterBindingMatch MatchTargetContext(ref AdviceParameterBindingInstanceContext context)
            {
                AdviceParameterBindingMatch match = base.MatchTargetContext(ref context);
                if (match != AdviceParameterBindingMatch.Match)
                    return match;

                // A missing binding type at this stage is treated as a broken invariant and
                // throws, rather than being reported as a mismatch.
                if (context.BindingType == null) throw new InvalidOperationException();
                // A type that does not fit is reported as AdviceSignatureMismatch, placing the
                // fault on the advice's parameter rather than on the target, unlike the
                // target-based bindings.
                if (
                    !context.RequireParameterType(this.Parameter, context.BindingType,
                                                  GenericMap.Empty))
                    return AdviceParameterBindingMatch.AdviceSignatureMismatch;

                return AdviceParameterBindingMatch.Match;
            }

            public override void EmitLoadParameter(ref AdviceParameterBindingEmitContext context)
            {
                // Pushes the value of the static field supplied by the emit context.
                context.InstructionWriter.EmitInstructionField(OpCodeNumber.Ldsfld, context.BindingField);
            }
        }
    }
}
