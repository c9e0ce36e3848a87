/*
 * Binds an advice parameter marked with ArgumentAttribute to one argument of the woven target
 * method, chosen by the attribute's Index. The factory creates one group per advice group, and the
 * group creates one binding per advice parameter, passing the Index on as the target ordinal.
 * During weaving, ValidateInstance checks the ordinal against the mapped method signature and
 * checks that the advice parameter's type fits the argument's type. EmitLoadParameter then pushes
 * either the argument itself or its address.
 */
using PostSharp.Aspects.Advices;
using PostSharp.Sdk;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.CodeModel;

internal class ArgumentBindingFactory : AdviceParameterBindingFactory
{
    public override AdviceParameterBindingGroup CreateGroup( AdviceGroup adviceGroup )
    {
        return new ArgumentBindingGroup( this, adviceGroup );
    }

    private class ArgumentBindingGroup : AdviceParameterBindingGroup
    {
        public ArgumentBindingGroup( AdviceParameterBindingFactory parent, AdviceGroup adviceGroup )
            : base( parent, adviceGroup )
        {
        }

        public override AdviceParameterBinding CreateInstance( AdviceInfo adviceInfo, ParameterDeclaration parameter,
            AdviceParameterAttribute attribute )
        {
            // The cast requires the attribute to be an ArgumentAttribute; any other attribute type
            // throws InvalidCastException here.
            return new ArgumentParameterBinding( this, adviceInfo, parameter, attribute, ((ArgumentAttribute) attribute).Index );
        }
    }
}

internal sealed class ArgumentParameterBinding : AdviceParameterBinding
{


    /// <summary>
    /// Ordinal of the target argument to load; ValidateInstance requires it to be less than the
    /// mapped signature's parameter count.
    /// </summary>
    private readonly int targetParameterOrdinal;


    public ArgumentParameterBinding(AdviceParameterBindingGroup parent, AdviceInfo adviceInfo, ParameterDeclaration parameter, AdviceParameterAttribute attribute, int targetParameterOrdinal)
        : base(parent, adviceInfo, parameter, attribute)
    {
        this.targetParameterOrdinal = targetParameterOrdinal;
    }



    public override bool ValidateInstance(ref AdviceParameterBindingInstanceContext context)
    {
        if (!base.ValidateInstance(ref context))
            return false;

        // An out-of-range ordinal, such as 3 on a two-parameter method, throws an assertion
        // failure rather than reporting a user message.
        if ( this.targetParameterOrdinal >= context.MethodMapping.MethodSignature.ParameterCount)
        {
            throw new AssertionFailedException();
        }

        // Managed pointers are stripped from the target's parameter type, so a ref int argument is
        // compared as int.
        ITypeSignature parameterType =
            context.MethodMapping.MethodSignature.GetParameterType(this.targetParameterOrdinal)
                .GetNakedType(TypeNakingOptions.IgnoreManagedPointers);

        // The generic map lets generic parameters of the target method be resolved when the types
        // are compared.
        if (!context.RequireParameterType(this.Parameter, parameterType, context.MethodMapping.GenericMap))
            return false;

        return true;
    }

    public override void EmitLoadParameter(ref AdviceParameterBindingEmitContext context)
    {
        // A by-ref advice parameter receives the argument's address, so the advice can change the
        // argument; this needs a mapping writer that can load argument addresses.
        if (this.Parameter.ParameterType.BelongsToClassification(TypeClassifications.ManagedPointer))
        {
            if (!context.MethodMappingWriter.CanLoadArgumentAddress)
            {
                throw new AssertionFailedException();
            }

            context.MethodMappingWriter.EmitLoadArgumentAddress(this.targetParameterOrdinal, context.InstructionWriter);
        }
        else
        {
            context.MethodMappingWriter.EmitLoadArgument(this.targetParameterOrdinal, context.InstructionWriter);
        }
    }
}
