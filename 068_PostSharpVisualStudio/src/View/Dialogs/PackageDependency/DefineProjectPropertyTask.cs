/*
 * Wraps writing one MSBuild property on a Visual Studio project as a progress task. The
 * constructor captures the project, name and value, Execute writes the property through the
 * project's MSBuild model, and Caption describes the step.
 */
using EnvDTE;
using Microsoft.Build.Evaluation;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.VisualStudio.Utils;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

// ReSharper disable InconsistentNaming

namespace PostSharp.VisualStudio.View.Dialogs.PackageDependency
{
    [Immutable]
    internal class DefineProjectPropertyTask : IProgressTask, INotifyPropertyChanged
    {
        [Reference]
        private readonly EnvDTE.Project project;
        private readonly string propertyName;
        private readonly string propertyValue;

        public DefineProjectPropertyTask(EnvDTE.Project project, string propertyName, string propertyValue)
        {
            this.project = project;
            this.propertyName = propertyName;
            this.propertyValue = propertyValue;
        }

        public System.Threading.Tasks.Task Execute(IProgressTaskObserver observer, CancellationToken cancellationToken)
        {
            var msbuildProject = this.project.GetMSBuildProject();

            // When no MSBuild project is returned, nothing is written, yet the task still
            // completes successfully.
            if (msbuildProject != null)
            {
                msbuildProject.SetProperty(this.propertyName, this.propertyValue);
            }

            // The property is written before this returns, so an already-completed task is handed
            // back.
            return System.Threading.Tasks.Task.FromResult(true);
        }

        public string Caption => $"Setting property {this.propertyName}={this.propertyValue} in project {this.project.Name}.";

        public bool IsLongRunning => false;

        /// <summary>
        /// Empty accessors mean handlers are never stored or raised, matching fields that never
        /// change after construction.
        /// </summary>
        event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged
        {
            add { }
            remove { }
        }
    }
}
