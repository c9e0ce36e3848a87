/*
 * Decides whether an aspect can be added at the editor caret and supplies the quick action context
 * for it, both by asking the injected context factory to build a context for the current caret
 * position.
 */
using Microsoft.VisualStudio.Shell;
using System.ComponentModel.Composition;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Patterns.Threading;
using PostSharp.Patterns.Model;
using PostSharp.VisualStudio.Services.QuickAction;

namespace PostSharp.VisualStudio.Services
{
    [Export(typeof(IAddAspectService))]
    [Immutable]
    internal class Vs11AddAspectService : AddAspectService
    {
        [Reference] private readonly DteQuickActionContextFactory contextFactory;

        public override bool CanAddAspect()
        {
            var context = this.contextFactory.CreateForCurrentCaretPosition();
            // A null context means the factory found nothing usable at the caret, so adding an
            // aspect is refused.
            return context != null;
        }

        public override Task<QuickActionContext> CreateQuickActionContextAsync( QuickActionEvaluationCache cache, CancellationToken cancellationToken )
        {
            // The context is built synchronously and returned as an already completed task; the
            // cache and cancellation token are not used.
            return Task.FromResult( (QuickActionContext) this.contextFactory.CreateForCurrentCaretPosition() );
        }
    }
}
