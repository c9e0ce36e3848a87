/*
 * Wraps the removal of one named assembly reference from an EnvDTE project as a progress task, so
 * a wizard can show its caption and run it. Execute hands the removal to the thread pool.
 */
using System.ComponentModel;
using System.Threading;
using EnvDTE;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.VisualStudio.Utils;
using Task = System.Threading.Tasks.Task;

namespace PostSharp.VisualStudio.Services.Packages
{
    [Immutable]
    class RemoveReferenceTask : IProgressTask
    {
        private readonly string assemblyName;
        [Reference]
        private readonly Project project;

        public RemoveReferenceTask([Required] Project project, [Required] string assemblyName)
        {
            this.project = project;
            this.assemblyName = assemblyName;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Rebuilt on each read from the project's current name, e.g. "Remove reference Foo from
        /// project Bar.".
        /// </summary>
        public string Caption { get { return "Remove reference " + this.assemblyName + " from project " + this.project.Name  + "."; } }

        public bool IsLongRunning => false;

        public Task Execute(IProgressTaskObserver observer, CancellationToken cancellationToken)
        {
            // The token only stops the removal if it is cancelled before the delegate starts; once
            // running, RemoveReference runs to completion.
            return System.Threading.Tasks.Task.Run(  delegate { this.project.RemoveReference(this.assemblyName); }, cancellationToken );
        }


    }
}
