/*
 * Filter that hides an action when the package it needs cannot be used with the project's target
 * framework. It can be built from either a PackageSpec or a compatibility set.
 */
using System.ComponentModel.Composition;
using PostSharp.VisualStudio.Services.NuGet;
using PostSharp.VisualStudio.Services.TargetFramework;

namespace PostSharp.VisualStudio.Services.QuickAction.Filters
{
    internal class PackageCompatibilityFilter : IQuickActionFilter
    {
        private readonly PackageCompatibilitySet compatibility;

        public PackageCompatibilityFilter( PackageCompatibilitySet compatibility )
        {
            this.compatibility = compatibility;
        }

        /// <summary>
        /// Uses the compatibility set carried by the package spec.
        /// </summary>
        public PackageCompatibilityFilter( PackageSpec packageSpec ) : this( packageSpec.Compatibility )
        {
        }

        void IQuickActionFilter.Initialize( ICompositionService compositionService )
        {
            // NOTE: Interface method, no actions needed.
        }

        public bool Matches( QuickActionContext context )
        {
            // With no project in the context, the filter lets the action through and does not hide
            // it.
            if ( context.Project == null )
            {
                return true;
            }

            // Reads the project's target framework and checks it against the package's
            // compatibility set.
            LibraryCompatibilitySet projectCompatibility = TargetFrameworks.FrameworkVersionUtils.GetTargetFramework( context.Project );

            return compatibility.IsCompatible( projectCompatibility );
        }
    }
}
