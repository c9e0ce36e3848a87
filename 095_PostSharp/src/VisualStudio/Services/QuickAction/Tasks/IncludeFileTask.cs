/*
 * Adds an existing file on disk to a Visual Studio project, then passes the added item's code
 * model to the inherited open-file logic.
 */
using System.IO;
using EnvDTE;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction.Tasks
{
    [Immutable]
    internal class IncludeFileTask : OpenFileTask
    {
        [Reference] private readonly Project project;
        private readonly string fileName;

        protected override FileCodeModel GetFileCodeModel()
        {
            var projectItem = this.project.ProjectItems.AddFromFile( this.fileName );
            // Items without their own code model are wrapped in NewFileCodeModel, so callers never
            // receive null.
            return projectItem.FileCodeModel ?? new Utils.NewFileCodeModel( projectItem );
        }

        /// <summary>
        /// Only the file's name, not its full path, appears in the caption.
        /// </summary>
        public override string Caption
            => $"Include existing file {Path.GetFileName( this.fileName )} into project {this.project.Name}.";

        public override bool IsLongRunning => false;
    }
}
