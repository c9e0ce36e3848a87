/*
 * Base for project-editing tasks that change a ProjectDocument through ExecuteCore, bound to
 * either a single Project or a whole Solution. Execute picks the target, passes ExecuteCore to
 * ProjectDocument.Transform, and then returns an already completed task without awaiting anything.
 */
namespace PostSharp.VisualStudio.Services.QuickAction.Tasks
{
    using System.Threading;
    using System.Threading.Tasks;
    using EnvDTE;
    using Patterns.Model;
    using Patterns.Threading;
    using PostSharp.VisualStudio.Services.Serialization;
    using PostSharp.Settings.Wizard.Progress;


    [Immutable]
    internal abstract class PostSharpProjectTask : IProgressTask
    {
        [Reference]
        private readonly Project project;

        [Reference]
        private readonly Solution solution;

        /// <summary>
        /// Each constructor sets only one target, so the other field stays null.
        /// </summary>
        protected PostSharpProjectTask( Project project )
        {
            this.project = project;
        }

        protected PostSharpProjectTask( Solution solution )
        {
            this.solution = solution;
        }

        protected abstract bool ExecuteCore( ProjectDocument projectDocument );

        public abstract string Caption { get; }

        public virtual Task Execute( IProgressTaskObserver observer, CancellationToken cancellationToken )
        {
            // Project takes precedence; tasks built from a Solution leave it null and fall to the
            // else branch.
            if ( project != null )
            {
                ProjectDocument.Transform( this.Project, this.ExecuteCore );
            }
            else
            {
                ProjectDocument.Transform( this.solution, this.ExecuteCore );
            }

            return Task.FromResult( true );
        }

        public bool IsLongRunning
        {
            get { return false; }
        }

        protected Project Project => this.project;

        protected Solution Solution => this.solution;
    }
}
