/*
 * Offers a quick action for requiring a non-empty string. CreateInstanceAsync creates a nested
 * Instance for each request context, linking it to this action, and returns it already completed.
 * The Instance only supplies the fixed caption and description text.
 */
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Aspects;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Reflection;
using PostSharp.Settings.Utilities.ValueTaskConversion;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    [Immutable]
    internal partial class NotEmptyQuickAction : ContractQuickAction
    {
        [Immutable]
        private class Instance : CustomAttributeQuickActionInstance
        {
            public Instance(CustomAttributeQuickAction parent, QuickActionContext context)
                : base(parent, context)
            {
            }

            /// <summary>
            /// The caption and description are constants, so every context shows the same text.
            /// </summary>
            public override string Caption
                => "Require a non-empty string";

            public override string Description
                => "Throws an exception if the value is a null or empty string.";
        }

        public override ValueTask<IQuickActionInstance> CreateInstanceAsync(
            QuickActionContext context,
            CancellationToken cancellationToken)
        {
            // The result is ready at once, so it is wrapped in a completed ValueTask rather than
            // awaited.
            return new Instance(this, context).ToValueTask<IQuickActionInstance>();
        }
    }
}
