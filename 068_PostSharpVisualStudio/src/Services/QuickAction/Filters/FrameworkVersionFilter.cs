/*
 * Decides whether a quick action applies to the current project by parsing the project's target
 * framework moniker into flags and checking them against the configured framework sets; when there
 * is no project, the action always passes.
 */
using System.ComponentModel.Composition;
using System.Linq;

namespace PostSharp.VisualStudio.Services.QuickAction.Filters
{
    class FrameworkVersionFilter : IQuickActionFilter
    {
        readonly TargetFramework[] targetFrameworks;

        public FrameworkVersionFilter( TargetFramework targetFrameworks )
        {
            this.targetFrameworks = new[] { targetFrameworks };
        }

        public FrameworkVersionFilter( TargetFramework[] targetFrameworks )
        {
            this.targetFrameworks = targetFrameworks;
        }

        void IQuickActionFilter.Initialize( ICompositionService compositionService )
        {
        }

        public bool Matches( QuickActionContext context )
        {
            if ( context.Project == null) 
            {
                return true;
            }

            var projectTargetFramework = FrameworkVersionUtils.GetTargetFramework( context.Project );

            // Passes when some configured set contains every bit of the project's value; an empty
            // array never passes.
            return this.targetFrameworks.Any( t => (t & projectTargetFramework) == projectTargetFramework );
        }
    }
}
