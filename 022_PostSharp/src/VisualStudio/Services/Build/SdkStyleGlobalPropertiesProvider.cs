/*
 * Supplies global build properties for C# and VB projects by merging the properties of each
 * non-null IBuildPropertiesSource in the injected list into one immutable dictionary, returned as
 * an already-completed task.
 */
using Microsoft.VisualStudio.ProjectSystem.Build;
using Microsoft.VisualStudio.ProjectSystem;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Services.Build
{
    [Immutable]
    [ExportBuildGlobalPropertiesProvider(false)]
    [AppliesTo("CSharp | VB")]
    internal class SdkStyleGlobalPropertiesProvider : StaticGlobalPropertiesProviderBase
    {
        [Reference]
        private IReadOnlyList<IBuildPropertiesSource> buildPropertiesSources { get; set; }

        public override Task<IImmutableDictionary<string, string>> GetGlobalPropertiesAsync(CancellationToken cancellationToken)
        {
            // SetItems replaces existing keys, so when two sources give the same key, the later
            // one in the list wins; no sources yield an empty dictionary.
            return Task.FromResult<IImmutableDictionary<string, string>>(ImmutableDictionary<string, string>.Empty.SetItems(buildPropertiesSources
                .Where(x => x != null)
                .SelectMany(x => x.GetProperties())
                .ToArray()));
        }
    }
}
