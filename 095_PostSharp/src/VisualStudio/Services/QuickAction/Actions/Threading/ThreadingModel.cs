/*
 * Exports, via MEF, a quick-action rule that adds one thread-safety-policy attribute action, and
 * defines a selector action that offers its rule's non-selector actions, each created as an
 * instance for the given context.
 */
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Threading
{
    [Export( typeof(IQuickActionRule) )]
    internal class ThreadSafetyPolicyRule : CustomAttributeQuickActionRule
    {
        protected override void PopulateActions( IList<IQuickAction> quickActions ) => quickActions.Add( new ThreadSafetyPolicyAction(this) );

        [Freezable]
        internal class ThreadSafetyPolicyAction : CustomAttributeQuickAction
        {
        }
    }


    [Freezable]
    internal class  ApplyThreadingModelAction : SelectActionAction
    {
        /// <summary>
        /// Filtering out SelectActionAction entries keeps a selector from listing itself or other
        /// selectors among its choices; the query is lazy, so instances are created only when
        /// enumerated.
        /// </summary>
        protected override IEnumerable<IQuickActionInstance> GetActions( QuickActionContext context )
            => Rule.Actions.Where( action => action as SelectActionAction == null ).Select( action => action.CreateInstance( context ) );
    }
}
