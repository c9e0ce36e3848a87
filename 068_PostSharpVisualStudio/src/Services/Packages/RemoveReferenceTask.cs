/*
 * Describes one wizard progress step that removes a named assembly reference from a Visual Studio
 * project. The caption names both, and Execute performs the removal on a thread-pool task that the
 * observer can await.
 */
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using EnvDTE;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.Services.Packages
{
    [Immutable]
    class RemoveReferenceTask : IProgressTask
    {
        private readonly string assemblyName;
        [Reference] private readonly Project project;

        /// <summary>
        /// The Required contracts reject null arguments, and the readonly fields keep both values
        /// fixed for the object's lifetime.
        /// </summary>
        public RemoveReferenceTask( [Required] Project project, [Required] string assemblyName )
        {
            this.project = project;
            this.assemblyName = assemblyName;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string Caption
        {
            get { return string.Format( "Remove reference {0} from project {1}.", this.assemblyName, this.project.Name ); }
        }

        public bool IsLongRunning
        {
            get { return false; }
        }

        public Task Execute( IProgressTaskObserver observer, CancellationToken cancellationToken )
        {
            // The token is only honoured before the delegate starts; once RemoveReference is
            // running, cancelling does not interrupt it.
            return Task.Run(() => this.project.RemoveReference( this.assemblyName ), cancellationToken);
        }
    }
}
