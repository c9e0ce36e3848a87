/*
 * Supplies a string advice parameter holding the name of the target declaration, loaded as a
 * constant. Validate accepts only a parameter of type string. EmitLoadParameter emits one ldstr.
 * For a member, when the attribute asks for it, the text is the declaring type's reflection name,
 * a dot and the member name; otherwise it is the target's bare name.
 */
using PostSharp.Aspects.Advices;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.CodeModel;

internal class StringBindingFactory : AdviceParameterBindingFactory
{
    public override AdviceParameterBindingGroup CreateGroup( AdviceGroup adviceGroup )
    {
        return new StringBindingGroup( this, adviceGroup );
    }

    private class StringBindingGroup : AdviceParameterBindingGroup
    {
        public StringBindingGroup( AdviceParameterBindingFactory parent, AdviceGroup adviceGroup )
            : base( parent, adviceGroup )
        {
        }

        public override AdviceParameterBinding CreateInstance( AdviceInfo adviceInfo, ParameterDeclaration parameter,
            AdviceParameterAttribute attribute )
        {
            return new DeclarationNameParameterBinding( this, adviceInfo, parameter, attribute );
        }
    }

    private class DeclarationNameParameterBinding : AdviceParameterBinding
    {
        public DeclarationNameParameterBinding(StringBindingGroup parent, AdviceInfo adviceInfo, ParameterDeclaration parameter,
            AdviceParameterAttribute attribute)
            : base( parent, adviceInfo, parameter, attribute )
        {
        }

        public override bool Validate()
        {
            // The parameter type must be the string intrinsic of the parameter's module.
            if ( !this.VerifyParameterType( this.Parameter.Module.Cache.GetIntrinsic( IntrinsicType.String ) ) )
                return false;

            return base.Validate();
        }

        public override void EmitLoadParameter( ref AdviceParameterBindingEmitContext context )
        {
            DeclarationNameAttribute nameAttribute = (DeclarationNameAttribute) this.Attribute;

            // If the target declaration is a member of a type and IncludeTypeName was specified, we have to prefix the target name
            // by its type name.
            IMember targetMember = context.TargetDeclaration as IMember;

            // For a method Run declared in a type Inner nested in Outer, the constant is the
            // reflection name of Inner followed by ".Run".
            if ( targetMember != null && nameAttribute.IncludeTypeName )
            {
                // Full name of deeply nested: types are separated by '+' and not '.'.
                context.InstructionWriter.EmitInstructionString( OpCodeNumber.Ldstr,
                    targetMember.DeclaringType.GetReflectionName() + "." + targetMember.Name );
            }
            else
            {
                // Non-members, or members when IncludeTypeName is false, give the bare name; the
                // target must be a named declaration for this cast to succeed.
                context.InstructionWriter.EmitInstructionString( OpCodeNumber.Ldstr,
                    ((INamedMetadataDeclaration) context.TargetDeclaration).Name );
            }
        }
    }
}
