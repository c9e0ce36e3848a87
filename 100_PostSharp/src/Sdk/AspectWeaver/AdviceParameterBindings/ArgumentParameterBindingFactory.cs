/*
 * Binds an advice parameter marked with ArgumentAttribute to one argument of the target method,
 * chosen by the attribute's Index. The factory creates a Group for each advice group, and the
 * Group's CreateInstance casts the attribute and passes its index to ArgumentParameterBinding.
 * During weaving, MatchTargetContext first runs the base checks. It then rejects a target whose
 * signature has too few parameters or whose argument type does not fit, and also rejects binding
 * an out argument to an output advice parameter. EmitLoadParameter then pushes either the argument
 * or its address, depending on whether the advice parameter is by-ref.
 */
using System;
using PostSharp.Aspects.Advices;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeWeaver;
using PostSharp.Sdk.Extensibility.Compilers;

namespace PostSharp.Sdk.AspectWeaver.AdviceParameterBindings
{
    class ArgumentParameterBindingFactory : AdviceParameterBindingFactory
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
                // The cast assumes this group is only reached for ArgumentAttribute; any other
                // attribute type raises InvalidCastException here.
                return new ArgumentParameterBinding(this, adviceInfo, parameter, attribute,
                                                    ((ArgumentAttribute) attribute).Index);
            }
        }
    }

    internal sealed class ArgumentParameterBinding : AdviceParameterBinding
    {
        /// <summary>
        /// Zero-based position of the bound argument in the target method's parameter list, taken
        /// from ArgumentAttribute.Index.
        /// </summary>
        readonly int targetParameterOrdinal;

        public ArgumentParameterBinding(AdviceParameterBindingGroup parent, AdviceInfo adviceInfo,
                                        ParameterDeclaration parameter, AdviceParameterAttribute attribute,
                                        int targetParameterOrdinal)
            : base(parent, adviceInfo, parameter, attribute)
        {
            this.targetParameterOrdinal = targetParameterOrdinal;
        }

        public override AdviceParameterBindingMatch MatchTargetContext(ref AdviceParameterBindingInstanceContext context)
        {
            AdviceParameterBindingMatch match = base.MatchTargetContext(ref context);
            if (match != AdviceParameterBindingMatch.Match)
                return match;

            // The ordinal is zero-based, so with a ParameterCount of 2, ordinals 0 and 1 go on and
            // 2 reports a signature mismatch instead of reading past the end.
            if (this.targetParameterOrdinal >= context.MethodSignature.ParameterCount)
                return AdviceParameterBindingMatch.TargetSignatureMismatch;

            ITypeSignature targetParameterType = context.MethodSignature.GetParameterType(this.targetParameterOrdinal);

            // Managed pointers are stripped so that an argument declared as ref int is compared as
            // int against the advice parameter type.
            ITypeSignature targetParameterTypeNaked = targetParameterType.GetNakedType(TypeNakingOptions.IgnoreManagedPointers);
            if (
                !context.RequireParameterType(this.Parameter, targetParameterTypeNaked,
                                              context.MethodSignature.Module.Cache.IdentityGenericMap))
                return AdviceParameterBindingMatch.TargetSignatureMismatch;

            // If we are both an output and an out parameter, error out, as we cannot hold ref at two calls at the same time.
            MethodDefDeclaration methodDef = (MethodDefDeclaration)context.TargetDeclaration;
            // The cast assumes the target is a method definition; the parameter definition is
            // needed because the signature alone does not tell whether the argument is out.
            ParameterDeclaration targetParameterDef = methodDef.Parameters[targetParameterOrdinal];

            ICompilerAdapterService compiler = context.AspectWeaverInstance.AspectWeaver.CompilerAdapterService;
            if (compiler.GetParameterKind(targetParameterDef) == ParameterKind.ByRefOut && compiler.GetParameterKind(this.Parameter).IsOutputParameter() )
            {
                // Reports LA0189 with the advice's target element, the target declaration and the
                // ordinal; the mismatch result then keeps this binding from being used for that
                // target.
                AspectWeaverMessageSource.Instance.Write(MessageLocation.Of(context.PointcutMatch.TargetDeclaration), SeverityType.Error, "LA0189", this.AdviceInfo.TargetElement, context.PointcutMatch.TargetDeclaration, this.targetParameterOrdinal);
                return AdviceParameterBindingMatch.TargetSignatureMismatch;
            }

            return AdviceParameterBindingMatch.Match;
        }

        public override void EmitLoadParameter(ref AdviceParameterBindingEmitContext context)
        {
            // A by-ref advice parameter receives the argument's address, so writes made in the
            // advice reach the target's argument; otherwise a copy of the value is pushed.
            if (this.Parameter.ParameterType.IsByRef())
            {
                // Loading an address needs support from the method mapping; reaching this point
                // without that support is treated as a broken internal invariant.
                if (!context.MethodMappingWriter.CanLoadArgumentAddress)
                    throw new AssertionFailedException();

                context.MethodMappingWriter.EmitLoadArgumentAddress(this.targetParameterOrdinal,
                                                                    context.InstructionWriter);
            }
            else
            {
                context.MethodMappingWriter.EmitLoadArgument(this.targetParameterOrdinal, context.InstructionWriter);
            }
        }
    }
}
