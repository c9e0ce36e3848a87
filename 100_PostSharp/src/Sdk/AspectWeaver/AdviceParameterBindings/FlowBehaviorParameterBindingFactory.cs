/*
 * Creates the group for flow-behavior advice parameters. Its CreateInstance builds a
 * FlowBehaviorParameterBinding for each bound parameter. CreateState hands out an empty
 * Ref<ILocalStorage>, a holder in which a local storage can be stored and later read back by code
 * that uses the same state object.
 */
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeWeaver;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Sdk.AspectWeaver.AdviceParameterBindings
{
    class FlowBehaviorParameterBindingFactory : AdviceParameterBindingFactory
    {
        public override AdviceParameterBindingGroup CreateGroup(AdviceGroup adviceGroup)
        {
            return new FlowBehaviorParameterBindingGroup(this, adviceGroup);
        }
    }

    class FlowBehaviorParameterBindingGroup : AdviceParameterBindingGroup
    {
        public FlowBehaviorParameterBindingGroup(AdviceParameterBindingFactory parent, AdviceGroup adviceGroup)
            : base(parent, adviceGroup)
        { }

        public override AdviceParameterBinding CreateInstance(AdviceInfo adviceInfo, ParameterDeclaration parameter, PostSharp.Aspects.Advices.AdviceParameterAttribute attribute)
        {
            return new FlowBehaviorParameterBinding(this, adviceInfo, parameter, attribute);
        }

        public override object CreateState()
        {
            // Each call returns a new, empty holder, so states created by separate calls never
            // share a local.
            var state = new Ref<ILocalStorage>();
            return state;
        }
    }
}
