/*
 * Tags each Visual Studio build with a fresh identifier while solution-wide processing is enabled.
 * When the build-events observer reports a build beginning, a new GUID is stored as a global
 * MSBuild property on the global project collection. When it reports the build done, the property
 * is reset to empty and the wait handle obtained for that identifier is set. Handlers are attached
 * in OnIdeInitialized and detached in Dispose, so no build is tagged before IDE initialization.
 */
using System;
using System.ComponentModel.Composition;
using System.Runtime.CompilerServices;
using Microsoft.Build.Evaluation;
using Microsoft.Build.Execution;
using Microsoft.VisualStudio.Shell;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Diagnostics;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.SolutionOptions;
using PostSharp.Sdk.SolutionWideProcessing;

namespace PostSharp.VisualStudio.Services.SolutionWideProcessing
{
    [Export( typeof( IPackageExtensionService ) )]
    [Synchronized]
    [Aggregatable]
    internal class SolutionBuildExtensionManager : IPackageExtensionService
    {
        [Reference]
        private readonly ISolutionOptions solutionOptions;

        [Reference]
        private readonly BuildEventsObserver buildEventsObserver;

        private const string solutionBuildIdPropertyName = "PostSharpSolutionBuildId";

        private void SetupSolutionWideProcessing()
        {
            if ( this.solutionOptions.SolutionWideProcessingEnabled )
            {
                // Dirty marking is switched off while the global property is set, so that changing
                // it does not mark loaded projects as modified, and is switched back on
                // afterwards.
                ProjectCollection.GlobalProjectCollection.DisableMarkDirty = true;
                ProjectCollection.GlobalProjectCollection.SetGlobalProperty( solutionBuildIdPropertyName, Guid.NewGuid().ToString() );
                ProjectCollection.GlobalProjectCollection.DisableMarkDirty = false;
            }
        }

        private void CleanUpSolutionWideProcessing()
        {
            if ( this.solutionOptions.SolutionWideProcessingEnabled )
            {
                ProjectPropertyInstance propertyInstance = ProjectCollection.GlobalProjectCollection.GetGlobalProperty( solutionBuildIdPropertyName );
                // A missing property gives null here, and the check below treats that the same as
                // an empty value.
                string globalPropertyValue = propertyInstance?.EvaluatedValue;

                if ( !string.IsNullOrEmpty( globalPropertyValue ) )
                {
                    ProjectCollection.GlobalProjectCollection.DisableMarkDirty = true;
                    ProjectCollection.GlobalProjectCollection.SetGlobalProperty( solutionBuildIdPropertyName, string.Empty );
                    ProjectCollection.GlobalProjectCollection.DisableMarkDirty = false;

                    // Signals anything waiting on this build's identifier that the solution build
                    // has finished. It uses the value read before the reset, because the property
                    // now holds an empty string.
                    SolutionBuildHelper.GetSolutionBuildFinishedWaitHandle( globalPropertyValue ).Set();
                }
            }
        }

        void IDisposable.Dispose()
        {
            this.buildEventsObserver.Began -= this.BuildEventsObserverOnBegan;
            this.buildEventsObserver.Done -= this.BuildEventsObserverOnDone;
        }

        void IPackageExtensionService.OnIdeInitialized()
        {
            this.buildEventsObserver.Began += this.BuildEventsObserverOnBegan;
            this.buildEventsObserver.Done += this.BuildEventsObserverOnDone;
        }

        private void BuildEventsObserverOnDone( object sender, EventArgs eventArgs )
        {
            this.CleanUpSolutionWideProcessing();
        }

        private void BuildEventsObserverOnBegan( object sender, EventArgs eventArgs )
        {
            this.SetupSolutionWideProcessing();
        }
    }
}
