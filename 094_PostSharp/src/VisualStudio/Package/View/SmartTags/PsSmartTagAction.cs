/*
 * Adapts a quick action view model to the editor's smart tag action interface. Its icon, text and
 * enabled state come straight from the view model.
 */
using System.Threading;
using System.Collections.ObjectModel;
using System.Windows.Media;
using Microsoft.VisualStudio.Language.Intellisense;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.View.QuickActions;

namespace PostSharp.VisualStudio.Package.View.SmartTags
{
    [Immutable]
    internal sealed class PsSmartTagAction : ISmartTagAction
    {
        [Reference]
        private readonly QuickActionInstanceViewModel action;

        /// <summary>
        /// The Required contract rejects a null action.
        /// </summary>
        public PsSmartTagAction( [Required] QuickActionInstanceViewModel action )
        {
            this.action = action;
        }

        public ReadOnlyCollection<SmartTagActionSet> ActionSets
        {
            // Null means this action has no nested action sets.
            get { return null; }
        }

        public ImageSource Icon
        {
            get { return this.action.Icon; }
        }

        public string DisplayText
        {
            get { return this.action.Title; }
        }

        public bool IsEnabled
        {
            get { return this.action.IsEnabled; }
        }

        public void Invoke()
        {
            // CancellationToken.None is passed, so an action started here cannot be cancelled.
            this.action.Invoke( CancellationToken.None );
        }
    }
}
