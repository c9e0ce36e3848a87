/*
 * Pushes MSBuild global properties into the IDE's global project collection at the start of each
 * build. After IDE initialization it subscribes to the build observer's Began event, and Dispose
 * removes that handler. On each build start it gathers key/value pairs from every imported
 * property source whose lazy Value is non-null, then writes them in one pass while dirty-marking
 * is suppressed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;

namespace PostSharp.VisualStudio.Services.Build
{
    [Export(typeof(IPackageExtensionService))]
    [Immutable]
    internal sealed class GlobalBuildPropertiesProvider : IPackageExtensionService, IDisposable
    {
        [Reference]
        private readonly BuildEventsObserver buildEventsObserver;
        [Reference]
        private readonly IEnumerable<Lazy<IBuildPropertiesSource>> buildPropertiesSources;

        [ImportingConstructor]
        public GlobalBuildPropertiesProvider(
            [Required] BuildEventsObserver buildEventsObserver,
            [Required] [ImportMany] IEnumerable<Lazy<IBuildPropertiesSource>> buildPropertiesSources)
        {
            this.buildEventsObserver = buildEventsObserver;
            this.buildPropertiesSources = buildPropertiesSources;
        }

        void IDisposable.Dispose()
        {
            this.buildEventsObserver.Began -= this.BuildEventsObserverOnBegan;
        }

        void IPackageExtensionService.OnIdeInitialized()
        {
            // The handler is attached only here, not in the constructor, so no properties are set
            // for builds that begin before IDE initialization.
            this.buildEventsObserver.Began += this.BuildEventsObserverOnBegan;
        }

        private void BuildEventsObserverOnBegan(object sender, EventArgs eventArgs)
        {
            // Reading Value creates each lazy source on first use. ToArray collects the pairs
            // once, so the emptiness check and the write loop do not query the sources twice.
            var properties = this.buildPropertiesSources
                .Where(x => x.Value != null)
                .SelectMany(x => x.Value.GetProperties())
                .ToArray();

            // With no pairs, existing global properties are left untouched.
            if (!properties.Any())
            {
                TraceUtility.TraceInformation("No build properties found.");
                return;
            }

            this.SetProperties(properties);
        }

        private void SetProperties(KeyValuePair<string, string>[] properties)
        {
            try
            {
                // The finally block restores dirty-marking even if a SetGlobalProperty call throws
                // partway through.
                Microsoft.Build.Evaluation.ProjectCollection.GlobalProjectCollection.DisableMarkDirty = true;

                // Pairs are written in order, so when two sources supply the same key, the later
                // value wins.
                foreach (var property in properties)
                {
                    Microsoft.Build.Evaluation.ProjectCollection.GlobalProjectCollection.SetGlobalProperty(property.Key, property.Value);
                }
            }
            finally
            {
                Microsoft.Build.Evaluation.ProjectCollection.GlobalProjectCollection.DisableMarkDirty = false;
            }
        }
    }
}
