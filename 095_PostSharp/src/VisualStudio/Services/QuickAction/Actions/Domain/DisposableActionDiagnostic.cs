/*
 * Supplies a quick-action diagnostic that MEF exports under both IQuickActionRule and
 * AggregatableAttributeQuickActionDiagnostic, so an import of either contract can find this one
 * type. It contributes a single action, and for each context that action creates an
 * AggregatableClientActionInstance pairing the action with that context.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading;
using Microsoft.VisualStudio.Shell;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Diagnostics;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Component;
using PostSharp.VisualStudio.Services.Quality;
using PostSharp.VisualStudio.Services.SolutionAnalysis.Metrics;
using PostSharp.VisualStudio.Utils;
using PostSharp.VisualStudio.Utils.Async;
using ThreadPriority = System.Threading.ThreadPriority;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    [Export( typeof ( IQuickActionRule ) )]
    [Export( typeof ( AggregatableAttributeQuickActionDiagnostic ) )]
    internal sealed partial class DisposableActionDiagnostic : AggregatableAttributeQuickActionDiagnostic
    {
        /// <summary>
        /// The method appends to the list it is given instead of replacing it, so any actions
        /// already in the list are kept.
        /// </summary>
        protected override void PopulateActions( IList<IQuickAction> quickActions )
        {
            quickActions.Add( new DisposableAction( this ) );
        }

        [Freezable]
        private sealed partial class DisposableAction : CustomAttributeQuickAction
        {
            public override IQuickActionInstance CreateInstance( QuickActionContext context )
            {
                // A new instance is built on each call, and nothing is cached from one context to
                // the next.
                return new AggregatableClientActionInstance( this, context );
            }
        }
    }
    
}
