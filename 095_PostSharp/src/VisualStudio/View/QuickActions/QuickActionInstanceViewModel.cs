/*
 * Wraps a quick action instance so a WPF view can show its caption, a shared icon and its enabled
 * state, and run it. Each property reads the wrapped action on every access, and invocation is
 * passed straight through with its cancellation token.
 */
using PostSharp.VisualStudio.Services.QuickAction;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using BclTask = System.Threading.Tasks.Task;
using System.Windows.Controls;
using System.Windows.Media;
using System.Collections.Immutable;

using System.ComponentModel;

using System.Collections;
using SimpleTextChanges = System.Collections.Generic.IEnumerable<PostSharp.VisualStudio.Editor.QuickAction.ISimpleTextChange>;
using System.Threading;
using System.Runtime;


using PostSharp.Settings;
using PostSharp.Settings.Sys;

using PostSharp.VisualStudio.Logging;

using PostSharp.Patterns.Collections;

using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

using PostSharp.VisualStudio.Resources;

namespace PostSharp.VisualStudio.View.QuickActions
{
    [Immutable]
    public class QuickActionInstanceViewModel
    {
        public QuickActionInstanceViewModel([Required] IQuickActionInstance action)
        {
            Action = action;
        }

        [Reference]
        public IQuickActionInstance Action { get; private set; }

        public string Title
        {
            get
            {
                // Adds an ellipsis when the action opens a dialog, so the caption "Add logging"
                // with HasDialog true becomes "Add logging...".
                return Action.HasDialog ? Action.Caption + "..." : Action.Caption;
            }
        }

        public ImageSource Icon
        {
            get
            {
                // The icon is read from the shared XAML resources on each access, so every
                // instance shows the same image. The cast requires that resource to be an Image.
                return ((Image)XamlResources.Instance["PostSharpIcon16"]).Source;
            }
        }

        public bool IsEnabled
        {
            get { return Action.IsEnabled; }
        }


        public void Invoke(CancellationToken cancellationToken)
        {
            // Cancellation is handled by the wrapped action.
            Action.Invoke(cancellationToken);
        }
    }
}
