/*
 * Groups target dependencies under one NuGet framework with an optional signature, which stays
 * null unless the constructor is given one; the dependency list starts empty for callers to fill.
 */
using System.Collections.Generic ;
using NuGet.Frameworks ;

namespace PostSharp.MSBuild.NetCore
{
    internal class DependencySet
    {
        public NuGetFramework Framework { get ; }
        public string Signature { get ; }
        public List<TargetDependency> Dependencies { get ; }

        public DependencySet( NuGetFramework framework, string signature = null )
        {
            this.Framework    = framework ;
            this.Signature    = signature ;
            this.Dependencies = new List<TargetDependency>() ;
        }
    }
}
