/*
 * A freezable quick action whose GetActions hands back its stored immutable array of quick-action
 * instances, whatever context it is given.
 */
#pragma warning disable CS0067
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.QuickAction;
using System.Collections.Generic;
using System.Collections.Immutable;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions
{
    [Freezable]

    internal sealed class AddAspectAction : SelectActionAction
    {
		/// <summary>
		/// Composite child relationship: the contained action instances are treated as owned by
		/// this action.
		/// </summary>
		[Child( ItemsRelationship = RelationshipKind.Composite )]
               private System.Collections.Immutable.ImmutableArray<IQuickActionInstance> actions;
        protected override IEnumerable<IQuickActionInstance> GetActions( QuickActionContext context )
        {
       
            
           // The context argument is not read, so every call yields the same array.
           return this.actions;
        }
        private class Diagnostic : QuickActionRule
        {
            protected override void PopulateActions( IList<IQuickAction> quickActions )
            {
               
            }
        }
    }
}
