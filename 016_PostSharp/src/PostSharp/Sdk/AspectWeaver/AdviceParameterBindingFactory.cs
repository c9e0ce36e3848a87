/*
 * Abstract factory whose subclasses create one binding group per advice group; Initialize receives
 * the project and does nothing by default.
 */
using PostSharp.Aspects.Advices;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeWeaver;
using PostSharp.Sdk.Extensibility;

namespace PostSharp.Sdk.AspectWeaver
{
    public abstract class AdviceParameterBindingFactory
    {

        public abstract AdviceParameterBindingGroup CreateGroup( AdviceGroup adviceGroup );

        public AdviceParameterBindingFactory()
        {
        }

        public virtual void Initialize( Project project ) { }
    }

}
