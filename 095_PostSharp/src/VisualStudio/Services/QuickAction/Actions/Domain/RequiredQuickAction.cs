using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Extensibility;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Patterns.Utilities;
using PostSharp.VisualStudio.Services.ContractInference.Domain;
using PostSharp.VisualStudio.Services.ContractInference.Offline.Domain;
using PostSharp.VisualStudio.Services.ContractInference.Shared;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    internal class RequiredQuickAction : ContractQuickAction
    {
        public override IQuickActionInstance CreateInstance( QuickActionContext context )
        {
            return new Instance( this, context );
        }

        [Immutable]
        private class Instance : CustomAttributeQuickActionInstance
        {
            public override string Caption
            {
                get
                {
                    if ( this.Context.CodeElement.IsString )
                    {
                        return "Require a non-null and non-whitespace value";
                    }
                    else
                    {
                        return "Require a non-null value";
                    }
                }
            }

            public override string Description
            {
                get
                {
                    if ( this.Context.CodeElement.IsString )
                    {
                        return "Throws an exception if the value is null, empty, or whitespace.";
                    }
                    else
                    {
                        return "Throws an exception if the value is null.";
                    }
                }
            }
        }
    }
}
