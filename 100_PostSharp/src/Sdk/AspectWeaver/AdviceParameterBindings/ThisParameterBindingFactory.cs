/*
 * Binds an advice parameter to the instance ("this") of the target member. MatchTargetContext
 * first runs the base checks, then checks that the parameter type fits the member's declaring
 * type, using the declaring type's own generic context. EmitLoadParameter refuses by-ref
 * parameters and static members, and otherwise emits a load of the instance through the method
 * mapping writer.
 */
using System;
using PostSharp.Aspects.Advices;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeWeaver;

namespace PostSharp.Sdk.AspectWeaver.AdviceParameterBindings
{
    class ThisParameterBindingFactory : AdviceParameterBindingFactory
    {
        public override AdviceParameterBindingGroup CreateGroup(AdviceGroup adviceGroup)
        {
            return new Group(this, adviceGroup);
        }

        sealed class Group : AdviceParameterBindingGroup
        {
            public Group(AdviceParameterBindingFactory parent, AdviceGroup adviceGroup)
                : base(parent, adviceGroup)
            {
            }


            public override bool Validate()
            {
                return base.Validate();
            }

            public override AdviceParameterBinding CreateInstance(AdviceInfo adviceInfo, ParameterDeclaration parameter,
                                                                  AdviceParameterAttribute attribute)
            {
                return new ThisAdviceParameterBinding(this, adviceInfo, parameter, attribute);
            }
        }
    }

    class ThisAdviceParameterBinding : AdviceParameterBinding
    {
        public ThisAdviceParameterBinding(AdviceParameterBindingGroup parent, AdviceInfo adviceInfo,
                                          ParameterDeclaration parameter, AdviceParameterAttribute attribute)
            : base(parent, adviceInfo, parameter, attribute)
        {
        }

        public override AdviceParameterBindingMatch MatchTargetContext(ref AdviceParameterBindingInstanceContext context)
        {
            AdviceParameterBindingMatch match = base.MatchTargetContext(ref context);

            if (match != AdviceParameterBindingMatch.Match)
                return match;

            // The cast assumes the target declaration is a member; its declaring type is the type
            // that the advice parameter must accept.
            IMember member = (IMember) context.TargetDeclaration;

            // The generic map comes from the declaring type itself, the same type that is being
            // required.
            if (
                !context.RequireParameterType(this.Parameter, member.DeclaringType,
                                              member.DeclaringType.GetGenericContext(
                                                  GenericContextOptions.None)))
                return AdviceParameterBindingMatch.TargetSignatureMismatch;

            return AdviceParameterBindingMatch.Match;
        }

        public override void EmitLoadParameter(ref AdviceParameterBindingEmitContext context)
        {
            // These checks run during emission and throw rather than report a message, so a by-ref
            // parameter or a static target that passed matching stops weaving with an exception.
            if (this.Parameter.ParameterType.IsByRef())
                throw new NotSupportedException(
                    "ByRef arguments cannot be marked with [This] parameter binding attribute.");

            IMember member = (IMember) context.TargetDeclaration;

            if (member.IsStatic)
                throw new NotSupportedException("Cannot use [This] parameter binding with static members.");

            context.MethodMappingWriter.EmitLoadInstance(true, context.InstructionWriter);
        }
    }
}
