/*
 * Wraps an IQuickActionInstance for display and binding. The title, enabled state and invocation
 * all come from the wrapped instance, and the icon is the same shared resource for every action.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Resources;
using PostSharp.VisualStudio.Services.QuickAction;

namespace PostSharp.VisualStudio.View.QuickActions
{
    [Immutable]
    public class QuickActionInstanceViewModel
    {
        public QuickActionInstanceViewModel( [NotNull] IQuickActionInstance action )
        {
            this.Action = action;
        }

        [Reference]
        public IQuickActionInstance Action { get; private set; }

        public string Title
        {
            get
            {
                // An action that opens a dialog gets an ellipsis, so a caption "Add logging"
                // becomes "Add logging...".
                if ( this.Action.HasDialog )
                {
                    return this.Action.Caption + "...";
                }
                else
                {
                    return this.Action.Caption;
                }
            }
        }

        /// <summary>
        /// The icon is looked up again on every get, and the direct cast throws if the resource is
        /// not an Image.
        /// </summary>
        public ImageSource Icon => ( (Image) XamlResources.Instance["PostSharpIcon16"] ).Source;

        public bool IsEnabled => this.Action.IsEnabled;

        public void Invoke( System.Threading.CancellationToken cancellationToken)
        {
            this.Action.Invoke( cancellationToken );
        }
    }
}
