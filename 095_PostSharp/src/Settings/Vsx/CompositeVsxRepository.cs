/*
 * Combines several VSX repositories behind one interface. Yes/no queries are true if any
 * repository says so. Version lookups return the first non-null answer, in array order. List
 * queries join the results of every repository. The supported SKU versions are gathered lazily, on
 * first access. An install task comes from the first repository that supports the package's
 * required major version and returns a task.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using PostSharp.Extensibility;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard.Progress;

namespace PostSharp.Settings.Vsx
{

    [Immutable]
    internal sealed class CompositeVsxRepository : IVsxRepository
    {
        [Child] private readonly IVsxRepository[] repositories;

        [Reference]
        private readonly Lazy<Version[]> supportedVisualStudioSkuVersions;

        public CompositeVsxRepository( [Required] IVsxRepository[] repositories )
        {
            this.repositories = repositories;
            // The Lazy defers the SelectMany until Value is first read; the built array is then
            // reused by later reads.
            this.supportedVisualStudioSkuVersions = new Lazy<Version[]>( this.GetSupportedVisualStudioSkuVersions );
        }

        public bool IsVisualStudioInstalled( string version )
        {
            return this.repositories.Any( r => r.IsVisualStudioInstalled( version ) );
        }

        public bool IsVsxInstalled( string vsVersion, VsxPackage package, Version minimalVersion )
        {
            return this.repositories.Any( r => r.IsVsxInstalled( vsVersion, package, minimalVersion ) );
        }

        public Version GetVsxInstalledVersion( string vsVersion, VsxPackage package )
        {
            // Array order sets precedence: if the first and second repositories both report a
            // version, the first one wins; the result is null when none does.
            return this.repositories.Select( r => r.GetVsxInstalledVersion( vsVersion, package ) ).FirstOrDefault( v => v != null );
        }

        public Version GetVsUpdateVersion( Version vsSkuVersion )
        {
            return this.repositories.Select( r => r.GetVsUpdateVersion( vsSkuVersion ) ).FirstOrDefault( v => v != null );
        }

        public Version[] SupportedVisualStudioSkuVersions => this.supportedVisualStudioSkuVersions.Value;

        private Version[] GetSupportedVisualStudioSkuVersions()
        {
            return this.repositories.SelectMany( r => r.SupportedVisualStudioSkuVersions ).ToArray();
        }

        public IEnumerable<MissingPrerequisite> GetMissingPrerequisites( VsxPackage package )
        {
            return this.repositories.SelectMany( r => r.GetMissingPrerequisites( package ) );
        }

        public IProgressTask CreateInstallVsxTask( VsxPackage package, bool hideTask )
        {
            // Only Major is compared, so a package needing 15.x matches a repository listing any
            // 15.* SKU; the result is null if no repository matches or every match returns null.
            return this.repositories.Where( r => r.SupportedVisualStudioSkuVersions.Any( v => v.Major == package.RequiredVsSkuVersion.Major ) )
                       .Select( r => r.CreateInstallVsxTask( package, hideTask ) ).FirstOrDefault( t => t != null );
        }
    }

}
