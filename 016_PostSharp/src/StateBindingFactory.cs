/*
 * Supplies advice parameter bindings that carry awaiter state: the factory makes one
 * StateBindingGroup per advice group, and that group creates an AwaiterParameterBinding for each
 * bound parameter plus a fresh AwaiterState object as its state.
 */
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.AspectWeaver;

// ReSharper disable once CheckNamespace

internal class StateBindingFactory : AdviceParameterBindingFactory
{
    public override AdviceParameterBindingGroup CreateGroup( AdviceGroup adviceGroup )
    {
        return new StateBindingGroup( this, adviceGroup );
    }
}

internal class StateBindingGroup : AdviceParameterBindingGroup
{
    public StateBindingGroup( StateBindingFactory parent, AdviceGroup adviceGroup )
        : base( parent, adviceGroup )
    {
        
    }

    public override AdviceParameterBinding CreateInstance(
        AdviceInfo adviceInfo,
        ParameterDeclaration parameter,
        PostSharp.Aspects.Advices.AdviceParameterAttribute attribute )
    {
        return new AwaiterParameterBinding(this, adviceInfo, parameter, attribute);
    }

    /// <summary>
    /// Each call returns a new state object.
    /// </summary>
    public override object CreateState()
    {
        return new AwaiterParameterBinding.AwaiterState();
    }
}
