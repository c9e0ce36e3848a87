using System;
using PostSharp.Extensibility;
using PostSharp.VisualStudio.Services.Packages;
using PostSharp.VisualStudio.Services.QuickAction.Filters;
using PostSharp.VisualStudio.Services.TargetFramework;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Caching
{
    // The constructors the rule and its action lost. The action is 068's and 095's only one (CacheAction); the
    // caching aspect caches the return value of a method, so the rule takes methods that return a value and have no
    // by-ref parameter (the filters the package holds for it); the package and the projects it fits are 095's
    // Caching50Package.
    internal sealed partial class CacheActionDiagnosticActionRule
    {
        private static readonly DependencySpec cachingPackage =
            new DependencySpec( "PostSharp.Patterns.Caching", new Version( 5, 0 ), dependencies: new[] { DependencySpec.CommonPatternsPackage },
                                requiresPostSharpTargetsImported: true );

        public CacheActionDiagnosticActionRule()
            : base( PackageCompatibilitySet.CachingPackage, MulticastTargets.Method, MulticastAttributes.All, cachingPackage )
        {
            this.AddFilter( new NegateFilter( new VoidReturnTypeFilter() ) );
            this.AddFilter( new NegateFilter( new HasByRefParameter() ) );
            this.AddAction( new CacheAction( this ) );
        }

        private sealed partial class CacheAction
        {
            public CacheAction( QuickActionRule rule )
                : base( rule, "Cache the return value", "PostSharp.Patterns.Caching.CacheAttribute" )
            {
            }
        }
    }
}
