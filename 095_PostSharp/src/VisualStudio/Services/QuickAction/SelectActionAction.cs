/*
 * Base for quick actions that group several child actions. A subclass supplies the candidate
 * instances, and they are wrapped into one instance that carries the whole list and the options.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Immutable;
using System.Linq;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.View.Dialogs;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    [Freezable]
    internal abstract partial class SelectActionAction : QuickAction
    {
        [Reference] private readonly SelectActionOptions options;

        protected abstract ValueTask<IEnumerable<IQuickActionInstance>> GetActionsAsync( QuickActionContext context, CancellationToken cancellationToken );

        public override async ValueTask<IQuickActionInstance> CreateInstanceAsync( QuickActionContext context, CancellationToken cancellationToken )
        {
            // Reads the results into an immutable list once. Cast throws if any returned instance
            // is not a QuickActionInstance.
            var actions = (await this.GetActionsAsync( context, cancellationToken )).Cast<QuickActionInstance>().ToImmutableList();

            if ( actions.Count == 0 )
            {
                // With no candidates, null is returned, so no empty group is offered.
                return null;
            }
            else
            {
                return new SelectActionActionInstance( this, context, actions, this.options );
            }
        }

        public override bool IsGroup => true;

        /// <summary>
        /// Sealed, so no subclass can set a required version; it is always null.
        /// </summary>
        public sealed override Version RequiredVersion => null;
    }
}
