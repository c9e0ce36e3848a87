/*
 * Supplies a fixed, stored set of quick action instances as the choices of a select-action step.
 * It hands them back without reading the context, so the same instances come back on every call.
 */
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions
{
  [Immutable]
  internal sealed partial class AddAspectAction : SelectActionAction
  {
    /// <summary>
    /// Marking the items with a Reference relationship records that the array refers to these
    /// instances rather than owning them as children.
    /// </summary>
    [Child( ItemsRelationship = RelationshipKind.Reference )]
    private ImmutableArray<IQuickActionInstance> actions;

    protected override ValueTask<IEnumerable<IQuickActionInstance>> GetActionsAsync( QuickActionContext context, CancellationToken cancellationToken )
    {   
      // Wraps the array in a completed ValueTask, so no asynchronous work or cancellation check
      // happens.
      return new ValueTask<IEnumerable<IQuickActionInstance>>(actions);
    }

    [Immutable]
    private partial class DiagnosticActionRule : QuickActionRule
    {
    }
  }
}
