/*
 * A freezable contract action whose CreateInstance builds a new immutable Instance on each call,
 * bound to this action and the given context. The Instance supplies only the fixed caption and
 * description shown to the user and inherits its other behaviour from
 * CustomAttributeQuickActionInstance.
 */
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    [Freezable]
    internal partial class NotEmptyQuickAction : ContractQuickAction
    {
        public override IQuickActionInstance CreateInstance( QuickActionContext context )
        {
            return new Instance( this, context );
        }

        [Immutable]
        private partial class Instance : CustomAttributeQuickActionInstance
        {
            public override string Caption
            {
                get { return "Require a non-empty string"; }
            }

            public override string Description
            {
                get { return "Throws an exception if the value is a null or empty string."; }
            }
        }
    }
}
