/*
 * Answers whether an aspect can be added, and builds the quick-action context, from the current
 * caret position through the factory held in a field. Each method asks the factory afresh, so
 * nothing is kept between calls.
 */
using System.ComponentModel.Composition;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using PostSharp.Constraints;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.QuickAction;
using DteQuickActionContext = PostSharp.VisualStudio.Services.QuickAction.DteQuickActionContext;
using QuickActionContext = PostSharp.VisualStudio.Services.QuickAction.QuickActionContext;
using QuickActionEvaluationCache = PostSharp.VisualStudio.Services.QuickAction.QuickActionEvaluationCache;

namespace PostSharp.VisualStudio.Package.Services
{
  [Export( typeof(IAddAspectService) )]
  [Immutable]
  internal class Vs11AddAspectService : AddAspectService
  {
    [Reference, UsedImplicitly]
    private readonly DteQuickActionContextFactory contextFactory;

    public override bool CanAddAspect()
    {
      DteQuickActionContext context = this.contextFactory.CreateForCurrentCaretPosition();

      // Availability is just whether the factory produced a context; a null result means no aspect
      // can be added here.
      return context != null;
    }

    /// <summary>
    /// The cache and cancellation token are not used.
    /// </summary>
    public override Task<QuickActionContext> CreateQuickActionContextAsync( QuickActionEvaluationCache cache, CancellationToken cancellationToken )
    {
      DteQuickActionContext context = this.contextFactory.CreateForCurrentCaretPosition();

      // Returns an already-completed task, whose result is null when the factory returns null.
      return Task.FromResult( (QuickActionContext) context );
    }
  }
}
