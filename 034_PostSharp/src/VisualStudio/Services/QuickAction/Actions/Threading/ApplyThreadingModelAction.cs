/*
 * Builds the choices of a select-action step by creating an instance of each action in its rule,
 * awaiting them one after another.
 */
using PostSharp.Extensibility;
using PostSharp.Patterns.Threading;
using PostSharp.Platform;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Threading
{
  internal partial class ApplyThreadingModelAction : SelectActionAction
  {
    protected override async ValueTask<IEnumerable<IQuickActionInstance>> GetActionsAsync( QuickActionContext context, CancellationToken cancellationToken )
    {

      var instances = new List<IQuickActionInstance>();

      foreach ( var action in this.Rule.Actions )
      {
        // Skips every SelectActionAction, including this one, so a selector never offers itself or
        // another selector as a choice.
        if ( action is SelectActionAction )
        {
          continue;
        }

        // Awaiting each creation in turn keeps the result in the rule's action order.
        instances.Add( await action.CreateInstanceAsync( context, cancellationToken ) );
      }

      return instances;
    }
  }
}
