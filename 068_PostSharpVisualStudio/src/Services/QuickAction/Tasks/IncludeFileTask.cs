/*
 * Quick-action task that adds an existing file to a Visual Studio project and opens it, captioned
 * with the file and project names.
 */
#pragma warning disable
using System.IO;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction.Tasks
{
    [Immutable]
    class IncludeFileTask : OpenFileTask
    {
        [Reference]
        private readonly EnvDTE.Project project;

        private readonly string fileName;

        protected override EnvDTE.FileCodeModel GetFileCodeModel()
        {
            // AddFromFile links the file on disk into the project and returns its new project
            // item.
            var projectItem = this.project.ProjectItems.AddFromFile( this.fileName );
            // A null FileCodeModel falls back to a NewFileCodeModel wrapper, so callers still get
            // a model.
            return projectItem.FileCodeModel ?? new PostSharp.VisualStudio.Utils.NewFileCodeModel( projectItem );
        }

        public override string Caption => $"Include existing file {Path.GetFileName( this.fileName )} into project {this.project.Name}.";

        public override bool IsLongRunning => false;
    }
}
