/*
 * Offers a fixed, stored list of quick actions to choose from, returning the same list whatever
 * context it is given; the nested rule adds no actions.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions
{
    [Freezable]
    internal sealed class AddAspectAction : SelectActionAction
    {
        /// <summary>
        /// The array is a child of this object, but its items are only referenced, not owned.
        /// </summary>
        [Child( ItemsRelationship = RelationshipKind.Reference )]
        private ImmutableArray<IQuickActionInstance> actions;

        protected override IEnumerable<IQuickActionInstance> GetActions( QuickActionContext context )
        {
            // The context is ignored.
            return this.actions;
        }

        [FreezableComponent]
        private class Diagnostic : QuickActionRule
        {
            protected override void PopulateActions( IList<IQuickAction> quickActions )
            {
            }
        }
    }
}
