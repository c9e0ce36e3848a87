/*
 * Tags each solution build with a fresh identifier while solution-wide processing is enabled, and
 * signals the end of that build. Build-start and build-done events from the observer create and
 * later release the identifier, and GetProperties publishes it to the build as a property. Event
 * handlers are attached only once the IDE is initialized and detached on disposal.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Sdk.SolutionWideProcessing;
using PostSharp.VisualStudio.Services.SolutionOptions;

namespace PostSharp.VisualStudio.Services.Build
{
    [SynchronizedAttribute]
    [Export(typeof(IPackageExtensionService))]
    [Export(typeof(IBuildPropertiesSource))]
    internal class SolutionBuildExtensionManager : IPackageExtensionService, IDisposable, IBuildPropertiesSource
    {
        /// <summary>
        /// Property name under which the current build identifier is published.
        /// </summary>
        private const string solutionBuildIdPropertyName = "PostSharpSolutionBuildId";

        [Reference]
        private readonly BuildEventsObserver buildEventsObserver;

        [Reference]
        private readonly Lazy<ISolutionOptions> solutionOptions;

        private string currentSolutionBuildId;

        [ImportingConstructor]
        public SolutionBuildExtensionManager( [Required] Lazy<ISolutionOptions> solutionOptions, [Required] BuildEventsObserver buildEventsObserver )
        {
            this.solutionOptions = solutionOptions;
            this.buildEventsObserver = buildEventsObserver;
        }

        public IReadOnlyDictionary<string, string> GetProperties()
        {
            // Builds a new one-entry dictionary on each call; with no active identifier the value
            // is an empty string, never null.
            return new Dictionary<string, string>
            {
                {
                    solutionBuildIdPropertyName, currentSolutionBuildId ?? string.Empty
                }
            };
        }

        void IDisposable.Dispose()
        {
            // Reverses the subscriptions made in OnIdeInitialized and drops any identifier, so
            // later GetProperties calls report an empty value.
            this.buildEventsObserver.Begining -= this.BuildEventsObserverOnBegining;
            this.buildEventsObserver.Done -= this.BuildEventsObserverOnDone;
            this.currentSolutionBuildId = null;
        }

        void IPackageExtensionService.OnIdeInitialized()
        {
            // Builds that start before this call get no identifier, since no handler is attached
            // yet.
            this.buildEventsObserver.Begining += this.BuildEventsObserverOnBegining;
            this.buildEventsObserver.Done += this.BuildEventsObserverOnDone;
        }

        private void SetupSolutionWideProcessing()
        {
            if ( this.solutionOptions.Value.SolutionWideProcessingEnabled )
            {
                // A new GUID per build keeps each build's wait handle separate; with the option
                // off the identifier is left unchanged.
                this.currentSolutionBuildId = Guid.NewGuid()
                    .ToString();
            }
        }

        private void CleanUpSolutionWideProcessing()
        {
            // Sets the wait handle only when an identifier was issued and the option is still on;
            // toggling it off mid-build skips the signal.
            if ( this.solutionOptions.Value.SolutionWideProcessingEnabled && !string.IsNullOrEmpty(this.currentSolutionBuildId) )
            {
                SolutionBuildHelper.GetSolutionBuildFinishedWaitHandle( this.currentSolutionBuildId )
                    .Set();
            }

            // Cleared in every case so the next build starts without an identifier.
            this.currentSolutionBuildId = null;
        }

        private void BuildEventsObserverOnDone( object sender, EventArgs eventArgs )
        {
            this.CleanUpSolutionWideProcessing();
        }

        private void BuildEventsObserverOnBegining( object sender, EventArgs eventArgs )
        {
            this.SetupSolutionWideProcessing();
        }
    }
}
