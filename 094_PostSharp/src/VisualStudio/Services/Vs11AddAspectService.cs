/*
 * Exported through MEF, it answers both add-aspect requests with one factory call on the current
 * caret position.
 */
using System.ComponentModel.Composition;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.QuickAction;

namespace PostSharp.VisualStudio.Services
{
    [Export(typeof(IAddAspectService))]
    [Immutable]
    internal class Vs11AddAspectService : AddAspectService
    {
        [Reference] private readonly DteQuickActionContextFactory contextFactory;

        [ImportingConstructor]
        public Vs11AddAspectService(DteQuickActionContextFactory contextFactory)
        {
            this.contextFactory = contextFactory;
        }

        public override bool CanAddAspect()
        {
            // Adding an aspect is offered only when the factory yields a context at the caret;
            // null means none applies.
            return this.contextFactory.CreateForCurrentCaretPosition() != null;
        }

        public override Task<PostSharp.VisualStudio.Services.QuickAction.QuickActionContext> CreateQuickActionContextAsync(QuickActionEvaluationCache cache, CancellationToken cancellationToken)
        {
            // Builds the context synchronously and returns a completed task; cache and
            // cancellationToken go unused, and a null context passes through.
            return Task.FromResult<QuickActionContext>(this.contextFactory.CreateForCurrentCaretPosition());
        }
    }
}
