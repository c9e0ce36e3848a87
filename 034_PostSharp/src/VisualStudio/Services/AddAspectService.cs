/*
 * Adds an aspect at the editor caret. It builds a quick-action context for the caret through the
 * Roslyn context factory, asks the quick action provider for eligible actions, and creates an
 * instance of each one that is not a group. It then wraps those instances in a single "Add Aspect"
 * action and invokes it. When no context can be built or no action applies, it shows an
 * informational message box through the Visual Studio shell.
 */
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Constraints;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Services.Locator;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.VisualStudio.Services.QuickAction.Actions;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Services
{
  [Immutable]
  internal partial class AddAspectService : IAddAspectService
  {
    [Reference]
    private QuickActionProvider quickActionProvider;
    
    private AsyncRef<IVsUIShell> shell;
    
    private AsyncRef<RoslynContextFactory> contextFactory;

    public bool CanAddAspectToCaretPosition(PsDocumentInfo documentInfo)
    {
      // Returns false while the context factory is not yet available, instead of waiting for it.
      if (!this.contextFactory.IsAvailable)
      {
        return false;
      }
      return this.contextFactory.Value.CanCreateForCurrentCaretPosition(documentInfo);
    }

    public async Task<QuickActionContext> CreateQuickActionContextAsync(PsDocumentInfo documentInfo, QuickActionEvaluationCache cache, CancellationToken cancellationToken)
    {
      return await this.contextFactory.Value.CreateForCurrentCaretPositionAsync(documentInfo, cache, cancellationToken);
    }

    public async Task AddAspectToCaretPositionAsync(PsDocumentInfo documentInfo, CancellationToken cancellationToken)
    {
      // The evaluation cache exists only for this one add-aspect pass and is disposed when the
      // using block ends.
      using (var cache = new QuickActionEvaluationCache(nameof(AddAspectService)))
      {
        var context = await this.CreateQuickActionContextAsync(documentInfo, cache, cancellationToken);
        // A null context means the factory could not build one for the caret, so the user is told
        // and nothing is invoked.
        if (context == null)
        {
          await this.ShowMessageAsync("Cannot add aspect", "Something went wrong. PostSharp cannot add aspect for current caret position. Please, could you try to add the aspect again?");
          return;
        }

        var eligibleActions = new List<IQuickActionInstance>();
        var eligibleActionInstances = await this.quickActionProvider.GetEligibleActionsAsync(context, cancellationToken);
        foreach (var eligibleActionInstance in eligibleActionInstances)
        {
          // Group entries are skipped, so only leaf actions are instantiated and offered.
          if (eligibleActionInstance.IsGroup)
          {
            continue;
          }

          var instance = await eligibleActionInstance.CreateInstanceAsync(context, cancellationToken);
          eligibleActions.Add(instance);
        }

        // For example, three eligible instances are combined into one AddAspectAction titled "Add
        // Aspect", which is then instantiated and invoked.
        if (eligibleActions.Count > 0)
        {
          AddAspectAction addAction = new AddAspectAction(eligibleActions, "Add Aspect");
          var action = await addAction.CreateInstanceAsync(context, cancellationToken);
          await action.InvokeAsync(cancellationToken);
        }
        else
        {
          await this.ShowMessageAsync("No applicable aspect", "No aspect is applicable on current caret position.");
        }
      }
    }

    private async ValueTask ShowMessageAsync(string title, string message)
    {
      // Passing default gives CancellationToken.None, so waiting for the shell cannot be
      // cancelled.
      var shell = await this.shell.GetValueAsync(default);
      Guid emptyGuid = Guid.Empty;
      // The message box uses the info icon, and its result is discarded.
      shell.ShowMessageBox(0, ref emptyGuid, title, message, null, 0, 0, 0, OLEMSGICON.OLEMSGICON_INFO, 0, out _);
    }
  }
}
