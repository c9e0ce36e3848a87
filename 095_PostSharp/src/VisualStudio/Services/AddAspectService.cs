/*
 * Adds an aspect at the caret position in the IDE. A subclass builds a quick-action context, and
 * the lazily created QuickActionProvider lists the eligible actions for it. The non-group actions
 * are bundled into one AddAspectAction and invoked; if there is no context or no action, an info
 * message box is shown instead. The synchronous AddAspect blocks on the async flow, and the
 * constructor resolves the UI shell once, for later message boxes.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.VisualStudio.Services.QuickAction.Actions;

namespace PostSharp.VisualStudio.Services
{
    [Immutable]
    public abstract class AddAspectService : IAddAspectService
    {
        [Reference]
        private readonly ICompositionService compositionService;

        [Reference]
        private readonly Lazy<QuickActionProvider> quickActionProvider;
        [Reference]
        private readonly IVsUIShell shell;

        public abstract bool CanAddAspect();

        
        public abstract Task<QuickActionContext> CreateQuickActionContextAsync( QuickActionEvaluationCache cache, CancellationToken cancellationToken );


        public void AddAspect()
        {
            // Blocks the caller until the whole flow finishes, with no way to cancel, and rethrows
            // any exception from the flow here.
            this.AddAspectAsync( CancellationToken.None ).GetAwaiter().GetResult();
        }
        

        private async Task AddAspectAsync( CancellationToken cancellationToken )
        {
            // The cache is disposed however the flow ends, including the early return after the
            // error message.
            using ( var cache = new QuickActionEvaluationCache("AddAspectService") )
            {
                var context = await this.CreateQuickActionContextAsync( cache, cancellationToken );

                // A null context means the subclass could not build one for the caret, so nothing
                // is invoked.
                if ( context == null )
                {
                    this.ShowMessage(
                        "Cannot add aspect",
                        "Something went wrong. PostSharp cannot add aspect for current caret position. Please, could you try to add the aspect again?" );
                    return;
                }


                QuickActionProvider provider = this.quickActionProvider.Value;
                // Group entries are dropped and each remaining action is instantiated for the same
                // context, so the array holds only concrete actions.
                var actions = provider.GetEligibleActions( context, cancellationToken )
                    .Where( a => !a.IsGroup ).Select( a => a.CreateInstance( context ) ).ToArray();

                if ( actions.Length != 0 )
                {
                    // All applicable actions are offered together through one wrapping action.
                    new AddAspectAction( actions, "Add Aspect", this.compositionService ).CreateInstance( context ).Invoke( cancellationToken );
                }
                else
                {
                    this.ShowMessage( "No applicable aspect", "No aspect is applicable on current caret position." );
                }
            }
        }

        private void ShowMessage( string title, string message )
        {
            Guid emptyId = Guid.Empty;
           
            // Shows an info icon with an empty class id and no help file, and discards the
            // pressed-button result.
            this.shell.ShowMessageBox( 0, ref emptyId, title, message, null, 0, 0, 0, OLEMSGICON.OLEMSGICON_INFO, 0, out _ );
        }


        protected AddAspectService( ICompositionService compositionService, IServiceProvider serviceProvider, Lazy<QuickActionProvider> quickActionProvider )
        {
            this.compositionService = compositionService;
            this.quickActionProvider = quickActionProvider;
            this.shell = (IVsUIShell) serviceProvider.GetService( typeof(SVsUIShell) );
        }
    }
}
