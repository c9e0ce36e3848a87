/*
 * Adds an aspect at the current caret position. A subclass decides whether this is possible and
 * builds the quick-action context. AddAspect then collects every eligible non-group quick action
 * for that context and runs them together as one AddAspectAction. If there is no context or no
 * action, it shows an information message box instead.
 */
using System;
using System.Collections.Immutable;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Patterns.Common;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.VisualStudio.Services.QuickAction.Actions;

namespace PostSharp.VisualStudio.Services
{
    [Immutable]
    public abstract class AddAspectService : IAddAspectService
    {
        [Reference] private readonly ICompositionService compositionService;
        [Reference] private readonly Lazy<QuickActionProvider> quickActionProvider;
        [Reference] private readonly IVsUIShell shell;

        protected AddAspectService( ICompositionService compositionService, IServiceProvider serviceProvider,
                                    Lazy<QuickActionProvider> quickActionProvider )
        {
            this.compositionService = compositionService;
            this.quickActionProvider = quickActionProvider;
            this.shell = (IVsUIShell) serviceProvider.GetService( typeof(SVsUIShell) );
        }

        public abstract bool CanAddAspect();

        public abstract Task<QuickActionContext> CreateQuickActionContextAsync( QuickActionEvaluationCache cache, CancellationToken cancellationToken );

        public void AddAspect()
        {
            // Blocks the calling thread until the whole asynchronous flow finishes, and with
            // CancellationToken.None it cannot be cancelled from here.
            this.AddAspectAsync( CancellationToken.None ).GetAwaiter().GetResult();
        }

        private async Task AddAspectAsync( CancellationToken cancellationToken )
        {
            // Each call makes a fresh evaluation cache, which is disposed only after the chosen
            // action has run.
            using ( var cache = new QuickActionEvaluationCache( nameof(AddAspectService) ) )
            {
                var context = await this.CreateQuickActionContextAsync( cache, cancellationToken );

                // A null context means the subclass could not build one, so the user is told and
                // nothing runs.
                if ( context == null )
                {
                    this.ShowMessage( "Cannot add aspect", "Something went wrong. PostSharp cannot add aspect for current caret position. Please, could you try to add the aspect again?" );
                    return;
                }

                // Group entries are dropped and each remaining action is instantiated for the same
                // context, so three eligible actions, one of them a group, give two instances.
                var instances = this.quickActionProvider.Value.GetEligibleActions( context, cancellationToken )
                    .Where( a => !a.IsGroup )
                    .Select( a => a.CreateInstance( context ) ).ToArray();

                if ( instances.Length > 0 )
                {
                    var action = new AddAspectAction( instances, "Add Aspect", this.compositionService );
                    action.CreateInstance( context ).Invoke( cancellationToken );
                }
                else
                {
                    this.ShowMessage( "No applicable aspect", "No aspect is applicable on current caret position." );
                }
            }
        }

        private void ShowMessage( string title, string message )
        {
            Guid rclsid = Guid.Empty;
            // The Guid must be passed by reference. The box has a single OK button and an
            // information icon, and the returned choice is discarded.
            this.shell.ShowMessageBox( 0, ref rclsid, title, message, null, 0, OLEMSGBUTTON.OLEMSGBUTTON_OK, OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST, OLEMSGICON.OLEMSGICON_INFO, 0, out _ );
        }
    }
}
