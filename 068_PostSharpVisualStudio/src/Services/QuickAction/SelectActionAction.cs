/*
 * Turns several candidate action instances into one group. A subclass's GetActions supplies the
 * candidates for a context. CreateInstance wraps them with the options in a
 * SelectActionActionInstance, or returns null when there are none.
 */
namespace PostSharp.VisualStudio.Services.QuickAction
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Immutable;
    using System.Linq;
    using PostSharp.Patterns.Model;
    using PostSharp.Patterns.Threading;
    using PostSharp.VisualStudio.Services.Assistant;
    using PostSharp.VisualStudio.View.Dialogs;

    /// <summary>
    /// Quick action that delegates to other actions.
    /// </summary>
    [Freezable]
    internal abstract class SelectActionAction : QuickAction
    {
        [Reference]
        private readonly SelectActionOptions options;

        /// <summary>
        /// Gets the actions to delegate to.
        /// </summary>
        /// <returns>Candidates for delegation.</returns>
        protected abstract IEnumerable<IQuickActionInstance> GetActions(QuickActionContext context);

        public override IQuickActionInstance CreateInstance(QuickActionContext context)
        {
            // Each candidate must be a QuickActionInstance, or Cast throws when the list is built.
            // ToImmutableList enumerates GetActions once.
            ImmutableList<QuickActionInstance> actions = this.GetActions(context).Cast<QuickActionInstance>().ToImmutableList();
            if (actions.Count == 0)
            {
                // With no candidates, the caller gets no instance at all rather than an empty
                // group.
                return null;
            }
            else
            {
                return new SelectActionActionInstance(this, context, actions, this.options);
            }
        }

        public override bool IsGroup => true;

        /// <summary>
        /// Sealed, so no derived selector can declare its own version requirement.
        /// </summary>
        public sealed override Version RequiredVersion => null;
    }
}
