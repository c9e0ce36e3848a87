/*
 * Exposes an add-aspect service whose availability and quick-action context both come from the
 * caret position through a DTE-based factory. Each call builds a new context.
 */
using System.ComponentModel.Composition;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.VisualStudio.UI;
using PostSharp.VisualStudio.UI.ViewModels;

namespace PostSharp.VisualStudio.Services
{
    [Export( typeof(IAddAspectService) )]
    [Immutable]
    class Vs11AddAspectService : AddAspectService
    {
        [Reference]
        private readonly DteQuickActionContextFactory contextFactory;

        public override bool CanAddAspect()
        {
            // Adding an aspect is possible only when the factory yields a context at the caret.
            return this.contextFactory.CreateForCurrentCaretPosition() != null;
        }

        public override Task<QuickActionContext> CreateQuickActionContextAsync(
            QuickActionEvaluationCache cache, 
            CancellationToken cancellationToken )
        {
            // The context is built synchronously and handed back as an already completed task. The
            // cache and token are not consulted, and the result is null where no context exists.
            return Task.FromResult( (QuickActionContext) this.contextFactory.CreateForCurrentCaretPosition() );
        }
    }
}
