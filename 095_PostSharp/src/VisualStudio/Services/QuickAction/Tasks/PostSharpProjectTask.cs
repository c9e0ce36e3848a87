/*
 * Base class for quick-action tasks that edit either a project or a whole solution. Execute passes
 * the subclass's ExecuteCore to ProjectDocument.Transform for whichever target the constructor
 * received. The returned task is already complete.
 */
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.VisualStudio.Services.Serialization;
using EnvDTE;
using Solution = EnvDTE.Solution;

namespace PostSharp.VisualStudio.Services.QuickAction.Tasks
{
    [Immutable]
    internal abstract class PostSharpProjectTask : IProgressTask
    {
        [Reference] private readonly Project project;
        [Reference] private readonly Solution solution;

        protected PostSharpProjectTask( EnvDTE.Project project )
        {
            this.project = project;
        }

        protected PostSharpProjectTask( EnvDTE.Solution solution )
        {
            this.solution = solution;
        }

        public virtual Task Execute( IProgressTaskObserver observer, CancellationToken cancellationToken )
        {
            // Each constructor sets only one of the two fields. A non-null project picks the
            // project overload, and any other case falls through to the solution.
            if ( this.project != null )
            {
                ProjectDocument.Transform( this.Project, this.ExecuteCore );
            }
            else
            {
                ProjectDocument.Transform( this.solution, this.ExecuteCore );
            }

            // Transform has already run by this point, so an already-completed task is returned
            // and nothing is left running in the background.
            return Task.FromResult( true );
        }

        public bool IsLongRunning => false;

        protected EnvDTE.Project Project => this.project;

        protected EnvDTE.Solution Solution => this.solution;

        protected abstract bool ExecuteCore( ProjectDocument projectDocument );

        public abstract string Caption { get; }
    }
}
