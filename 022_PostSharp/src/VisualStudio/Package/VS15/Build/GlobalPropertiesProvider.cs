/*
 * Supplies global MSBuild properties to C# and Visual Basic project builds by merging the
 * key/value pairs from every imported build-properties source into one immutable dictionary, and
 * it reads the sources again on each request.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.ProjectSystem;
using Microsoft.VisualStudio.ProjectSystem.Build;
using PostSharp.VisualStudio.Services.Build;
#pragma warning disable 1591

namespace PostSharp.VisualStudio.Package.VS15.Build
{
    /// <summary>
    /// AppliesTo limits this export to projects that have the CSharp or VB capability.
    /// </summary>
    [ExportBuildGlobalPropertiesProvider(false)]
    [AppliesTo( "CSharp | VB" )]
    internal class GlobalPropertiesProvider : StaticGlobalPropertiesProviderBase
    {
        /// <summary>
        /// A source is created only when its Value is first read, which happens during the first
        /// property request rather than here.
        /// </summary>
        private readonly IEnumerable<Lazy<IBuildPropertiesSource>> buildPropertiesSources;


        [ImportingConstructor]
        internal GlobalPropertiesProvider( IProjectService projectService, [ImportMany] IEnumerable<Lazy<IBuildPropertiesSource>> buildPropertiesSources) 
            : base( projectService.Services )
        {
            this.buildPropertiesSources = buildPropertiesSources;
        }

        /// <summary>
        /// The dictionary is built synchronously, so the returned task is already complete.
        /// </summary>
        public override Task<System.Collections.Immutable.IImmutableDictionary<string, string>> GetGlobalPropertiesAsync(CancellationToken cancellationToken)
        {
            // Sources whose lazy value is null are skipped. If two sources give the same key, the
            // later value wins.
            return Task.FromResult(
                System.Collections.Immutable.ImmutableDictionary<string, string>.Empty.SetItems(
                    buildPropertiesSources.Where( x => x.Value != null ).SelectMany( x => x.Value.GetProperties() ).ToArray()
                    )
                );
        }
    }
}
