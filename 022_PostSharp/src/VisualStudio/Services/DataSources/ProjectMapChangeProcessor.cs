/*
 * Passes each changed project map to a listener obtained through an asynchronous reference,
 * waiting for that reference's value before calling it.
 */
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Applications;
using PostSharp.VisualStudio.Services.Locator;
using System.Threading.Tasks;
using System;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Extensions;
using Microsoft.VisualStudio.Threading;
using System.Diagnostics.CodeAnalysis;
using PostSharp.Collections;
using PostSharp.VisualStudio.Imaging.ViewModel.Pivot;
using PostSharp.VisualStudio.Services.Framework;

namespace PostSharp.VisualStudio.Services.DataSources
{
    [SuppressMessage( "Usage", "VSTHRD010:Invoke single-threaded types on Main thread", Justification = "<Pending>" )]
    [Actor]
    internal sealed class ProjectMapChangeProcessor
    {
        [Reference]
        private AsyncRef<IProjectMapChangedEventsListener> ProjectMapChangedEvents { get; set; }

        public async Task OnProjectMapChangedAsync(ProjectMap map)
        {
            // Cancelling the application-closing token can end this wait, so the listener may not
            // be called during shutdown.
            IProjectMapChangedEventsListener listener = await this.ProjectMapChangedEvents.GetValueAsync(Settings.ApplicationClosingCancellation.Token);
            listener.OnProjectMapChanged(map);
        }
    }
}
