/*
 * Supplies the binding used when an advice parameter should receive the instance that owns the
 * target member. The factory creates one group per advice group, and that group turns every
 * parameter it is asked about into a ThisAdviceParameterBinding. The binding first validates that
 * the parameter type accepts the target member's declaring type. It then emits code that loads
 * that instance onto the stack.
 */
using System;
using PostSharp.Aspects.Advices;
using PostSharp.Reflection;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.CodeModel;

#region Binding factory
internal class DefaultAdviceParameterBindingFactory : AdviceParameterBindingFactory
{
    public override AdviceParameterBindingGroup CreateGroup( AdviceGroup adviceGroup )
    {
        return new DefaultAdviceParameterBindingGroup( this, adviceGroup );
    }

    #region Binding group

    private sealed class DefaultAdviceParameterBindingGroup : AdviceParameterBindingGroup
    {
        public DefaultAdviceParameterBindingGroup( AdviceParameterBindingFactory parent, AdviceGroup adviceGroup )
            : base( parent, adviceGroup )
        {

        }

        /// <summary>
        /// Defers to the base check, which walks the bindings added through AddParameter in order
        /// and returns false at the first one that fails.
        /// </summary>
        public override bool Validate()
        {
            return base.Validate();
        }

        /// <summary>
        /// The attribute is not inspected here, so every parameter routed to this group gets the
        /// same binding.
        /// </summary>
        public override AdviceParameterBinding CreateInstance( AdviceInfo adviceInfo, ParameterDeclaration parameter, AdviceParameterAttribute attribute )
        {
            return new ThisAdviceParameterBinding( this, adviceInfo, parameter, attribute );
        }
    }
    #endregion
}

internal class ThisAdviceParameterBinding : AdviceParameterBinding
{
    public ThisAdviceParameterBinding( AdviceParameterBindingGroup parent, AdviceInfo adviceInfo, ParameterDeclaration parameter, AdviceParameterAttribute attribute )
        : base( parent, adviceInfo, parameter, attribute )
    {

    }

    public override bool ValidateInstance( ref AdviceParameterBindingInstanceContext context )
    {
        if ( !base.ValidateInstance( ref context ) )
            return false;

        // The target declaration is cast to IMember, so a target that is not a member throws
        // InvalidCastException here.
        IMember targetMember = (IMember) context.TargetDeclaration;

        // The declaring type, with its own generic context, must be acceptable as the advice
        // parameter's type; otherwise validation fails and nothing is emitted.
        if ( !context.RequireParameterType( this.Parameter, targetMember.DeclaringType, targetMember.DeclaringType.GetGenericContext( GenericContextOptions.None ) ) )
            return false;

        return true;
    }

    /// <summary>
    /// Rejects by-ref parameter types and static targets with NotSupportedException before anything
    /// is written, and only then asks the method mapping writer to load the instance.
    /// </summary>
    public override void EmitLoadParameter( ref AdviceParameterBindingEmitContext context )
    {
        if ( this.Parameter.ParameterType.BelongsToClassification( TypeClassifications.ManagedPointer ) )
            throw new NotSupportedException( "ByRef arguments cannot be marked with [This] parameter binding attribute." );

        IMember member = (IMember) context.TargetDeclaration;
        // A static member has no instance to pass, so there is nothing this binding could load.
        if ( member.IsStatic )
            throw new NotSupportedException( "Cannot use [This] parameter binding with static members." );

        // Emit instance
        context.MethodMappingWriter.EmitLoadInstance( true, context.InstructionWriter );


    }


}
#endregion
