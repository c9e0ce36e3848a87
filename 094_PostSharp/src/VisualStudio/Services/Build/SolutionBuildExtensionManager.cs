/*
 * Gives each solution build an identifier that build-property consumers can read, but only while
 * solution-wide processing is enabled. After IDE initialization it listens to the build observer:
 * a build start creates a new GUID, and a build finish signals the wait handle keyed by that GUID
 * and then clears it. GetProperties reports the current identifier, or an empty string between
 * builds.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.SolutionOptions;
using PostSharp.Sdk.SolutionWideProcessing;

namespace PostSharp.VisualStudio.Services.Build
{
    [Export(typeof(IBuildPropertiesSource)), Export(typeof (IPackageExtensionService))]
    [Synchronized]
    internal class SolutionBuildExtensionManager : IPackageExtensionService, IDisposable, IBuildPropertiesSource
    {
        private const string solutionBuildIdPropertyName = "PostSharpSolutionBuildId";
        [Reference]
        private readonly BuildEventsObserver buildEventsObserver;
        [Reference]
        private readonly Lazy<ISolutionOptions> solutionOptions;

        private string currentSolutionBuildId;


        public IReadOnlyDictionary<string, string> GetProperties()
        {
            // A fresh dictionary is built on every call, and a null identifier maps to an empty
            // string, so the key is always present.
            return new Dictionary<string, string>()
            {
                {
                    solutionBuildIdPropertyName, currentSolutionBuildId ?? String.Empty
                }
            };
        }

        void IDisposable.Dispose()
        {
            // Unsubscribing stops build events from reaching this instance once it is disposed.
            buildEventsObserver.Begining -= BuildEventsObserverOnBegining;
            buildEventsObserver.Done -= BuildEventsObserverOnDone;

            currentSolutionBuildId = null;
        }

        void IPackageExtensionService.OnIdeInitialized()
        {
            // Subscribing here rather than in the constructor means build events are handled only
            // after the IDE has initialized.
            buildEventsObserver.Begining += BuildEventsObserverOnBegining;
            buildEventsObserver.Done += BuildEventsObserverOnDone;
        }

        private void SetupSolutionWideProcessing()
        {
            if (solutionOptions.Value.SolutionWideProcessingEnabled)
            {
                // When the option is off, the identifier stays null, so GetProperties reports it
                // as empty.
                currentSolutionBuildId = Guid.NewGuid().ToString();
            }
        }

        private void CleanUpSolutionWideProcessing()
        {
            // The option is read again at finish, so if it was turned off during a build the wait
            // handle is not signaled.
            if (solutionOptions.Value.SolutionWideProcessingEnabled &&
                !string.IsNullOrEmpty(currentSolutionBuildId))
            {
                SolutionBuildHelper.GetSolutionBuildFinishedWaitHandle(currentSolutionBuildId).Set();
            }
            // Cleared in every case so the next build cannot see a stale identifier.
            currentSolutionBuildId = null;
        }


        private void BuildEventsObserverOnDone(object sender, EventArgs eventArgs)
        {
            CleanUpSolutionWideProcessing();
        }

        private void BuildEventsObserverOnBegining(object sender, EventArgs eventArgs)
        {
            SetupSolutionWideProcessing();
        }

        public SolutionBuildExtensionManager([Required] Lazy<ISolutionOptions> solutionOptions,
            [Required] BuildEventsObserver buildEventsObserver)
        {
            this.solutionOptions = solutionOptions;
            this.buildEventsObserver = buildEventsObserver;
        }
    }
}
