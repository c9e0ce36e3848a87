/*
 * Binds advice parameters through one group for each advice group. Each group creates
 * ProceedAdviceParameterBinding instances for parameters and a
 * ProceedAdviceParameterBindingGroupState as its state.
 */
using PostSharp.Aspects.Advices;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.CodeModel;

internal class StateParameterBindingFactory : AdviceParameterBindingFactory
{
    public override AdviceParameterBindingGroup CreateGroup( AdviceGroup adviceGroup )
    {
        return new StateParameterBindingGroup( this, adviceGroup );
    }

    private sealed class StateParameterBindingGroup : AdviceParameterBindingGroup
    {
        /// <summary>
        /// Each call returns a new state object, so calls share no state.
        /// </summary>
        public override object CreateState()
        {
            return new ProceedAdviceParameterBindingGroupState();
        }

        /// <summary>
        /// Adds no checks of its own beyond the base validation.
        /// </summary>
        public override bool Validate()
        {
            return base.Validate();
        }

        public override AdviceParameterBinding CreateInstance( AdviceInfo adviceInfo, ParameterDeclaration parameter, AdviceParameterAttribute bindingAttribute )
        {
            return new ProceedAdviceParameterBinding( this, adviceInfo, parameter, bindingAttribute );
        }

        public StateParameterBindingGroup( AdviceParameterBindingFactory parent, AdviceGroup adviceGroup )
            : base( parent, adviceGroup )
        {
        }
    }
}
