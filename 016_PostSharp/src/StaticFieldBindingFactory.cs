/*
 * Supplies advice parameter bindings that pass the value of a static field. The factory creates
 * one group per advice group, and the group creates one StaticFieldParameterBinding per parameter.
 * Each binding is validated for its parameter, then per woven instance, and EmitLoadParameter then
 * writes an ldsfld of the context's BindingField.
 */
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.Extensibility;

// ReSharper disable once CheckNamespace
internal class StaticFieldBindingFactory : AdviceParameterBindingFactory
{
    public override AdviceParameterBindingGroup CreateGroup( AdviceGroup adviceGroup )
    {
        return new StaticFieldBindingGroup( this, adviceGroup );
    }

    private class StaticFieldBindingGroup : AdviceParameterBindingGroup
    {
        public StaticFieldBindingGroup( AdviceParameterBindingFactory parent, AdviceGroup adviceGroup )
            : base( parent, adviceGroup )
        {
            
        }

        public override AdviceParameterBinding CreateInstance(
            AdviceInfo adviceInfo,
            ParameterDeclaration parameter,
            PostSharp.Aspects.Advices.AdviceParameterAttribute attribute)
        {
            return new StaticFieldParameterBinding(this, adviceInfo, parameter, attribute);
        }

        
    }

    private sealed class StaticFieldParameterBinding : AdviceParameterBinding
    {
        /// <summary>
        /// By-ref parameters are rejected, because the emitted load pushes the field's value rather
        /// than its address.
        /// </summary>
        public override bool Validate()
        {
            if (!base.Validate())
            {
                return false;
            }

            // The parameter cannot be passed by reference.
            if ((bool)this.Parameter.ParameterType.BelongsToClassification(TypeClassifications.ManagedPointer))
            {
                return false;
            }

            return true;
        }

        public StaticFieldParameterBinding(AdviceParameterBindingGroup parent, AdviceInfo adviceInfo, ParameterDeclaration parameter, PostSharp.Aspects.Advices.AdviceParameterAttribute attribute)
            : base(parent, adviceInfo, parameter, attribute)
        {
        }

        public override bool ValidateInstance( ref AdviceParameterBindingInstanceContext context )
        {
            if (!base.ValidateInstance(ref context))
            {
                return false;
            }

            // A missing BindingType raises InvalidOperationException instead of producing a
            // validation failure.
            if (context.BindingType == null)
            {
                throw new System.InvalidOperationException();
            }
            // The binding type is checked for assignability to the parameter type, or collected as
            // a constraint when the advice method is generic, using an empty generic map.
            if (!context.RequireParameterType(this.Parameter, context.BindingType, GenericMap.Empty))
            {
                return false;
            }

            return true;
        }

        public override void EmitLoadParameter( ref AdviceParameterBindingEmitContext emitContext )
        {
            // Pushes the static field's value onto the stack as the advice argument, so
            // BindingField must already be set in the emit context.
            emitContext.InstructionWriter.EmitInstructionField(OpCodeNumber.Ldsfld, emitContext.BindingField);
        }
    }
}
