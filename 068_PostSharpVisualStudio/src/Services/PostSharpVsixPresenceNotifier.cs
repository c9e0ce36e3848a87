/*
 * Once the IDE has finished initializing, this service listens for the build observer's Began
 * event and sets a fixed version value as a global MSBuild property on the global project
 * collection at the start of every build. Dispose removes that handler.
 */
using System;
using System.ComponentModel.Composition;
using System.Runtime.CompilerServices;
using Microsoft.Build.Evaluation;
using Microsoft.VisualStudio.Shell;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Diagnostics;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services
{
    [Export( typeof( IPackageExtensionService ) )]
    [Aggregatable]
    [Immutable]
    internal class PostSharpVsixPresenceNotifier : IPackageExtensionService
    {
        [Reference]
        private readonly BuildEventsObserver buildEventsObserver;

        void IDisposable.Dispose()
        {
            this.buildEventsObserver.Began -= this.BuildEventsObserverOnBegan;
        }

        void IPackageExtensionService.OnIdeInitialized()
        {
            this.buildEventsObserver.Began += this.BuildEventsObserverOnBegan;
        }

        private void BuildEventsObserverOnBegan( object sender, EventArgs eventArgs )
        {
            // Dirty marking is switched off before the global property changes, so the change does
            // not mark the loaded projects as dirty.
            ProjectCollection.GlobalProjectCollection.DisableMarkDirty = true;

            ProjectCollection.GlobalProjectCollection.SetGlobalProperty( "PostSharpVsixVersion", "5.0.26.0" );
        }
    }
}
