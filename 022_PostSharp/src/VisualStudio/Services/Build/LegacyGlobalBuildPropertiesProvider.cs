/*
 * Copies build properties from a list of sources into the MSBuild global project collection each
 * time a build begins. Starting the service waits for initialization, which subscribes to the
 * observer's Began event; disposal detaches that handler only once initialized, since only then
 * was it attached. The handler either traces that no properties exist or writes them all as global
 * properties with dirty marking turned off.
 */
using Microsoft.Build.Evaluation;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Services.Build
{
    [Immutable]
    sealed class LegacyGlobalBuildPropertiesProvider : AsyncInitializedObject,
                          IAsyncAutoStartService
    {
        private BuildEventsObserver buildEventsObserver;
        [Reference]
        private IReadOnlyList<IBuildPropertiesSource> buildPropertiesSources;

        protected override void Dispose( bool disposing )
        {
            base.Dispose( disposing );

            if ( disposing )
            {
                if ( this.IsInitialized )
                {
                    this.buildEventsObserver.Began -= this.OnBuildEventsObserverBegan;
                }
            }
        }

        Task IAsyncAutoStartService.StartServiceAsync( CancellationToken cancellationToken )
        {
            return this.WhenInitializedAsync( cancellationToken );
        }

        protected override Task InitializeAsync( CancellationToken cancellationToken )
        {
            this.buildEventsObserver.Began += this.OnBuildEventsObserverBegan;

            return Task.CompletedTask;
        }

        private void OnBuildEventsObserverBegan(object sender, EventArgs eventArgs)
        {
            // Sources are queried afresh on every build start, null entries are skipped, and their
            // pairs are flattened in list order.
            var properties =
                this.buildPropertiesSources
                    .Where( x => x != null )
                    .SelectMany( x => x.GetProperties() )
                    .ToArray();

            // An empty result leaves the global properties untouched.
            if ( !properties.Any() )
            {
                TraceUtility.TraceInformation( "No build properties found." );
            }
            else
            {
                this.SetProperties( properties );
            }
        }

        private void SetProperties( KeyValuePair<string, string>[] properties )
        {
            try
            {
                ProjectCollection.GlobalProjectCollection.DisableMarkDirty = true;

                // Pairs are set one at a time in array order, so a key repeated by several sources
                // ends with the last value.
                foreach (var property in properties)
                {
                    ProjectCollection.GlobalProjectCollection.SetGlobalProperty(property.Key, property.Value);
                }
            }
            finally
            {
                // Dirty marking is restored here even if setting a property throws.
                ProjectCollection.GlobalProjectCollection.DisableMarkDirty = false;
            }
        }
    }
}
