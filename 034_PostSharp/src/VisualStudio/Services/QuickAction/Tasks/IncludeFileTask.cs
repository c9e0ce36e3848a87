/*
 * Adds an existing file on disk to a Visual Studio project and returns the added item's code model
 * through the GetFileCodeModel override.
 */
using System.IO;
using EnvDTE;
using PostSharp.Extensibility;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.Services.QuickAction.Tasks
{
    [Immutable]
    internal partial class IncludeFileTask : OpenFileTask
    {
        [Reference]
        private readonly Project project;
        private readonly string fileName;

        protected override FileCodeModel GetFileCodeModel()
        {
            var projectItem = this.project.ProjectItems.AddFromFile(this.fileName);
            // FileCodeModel can be null for an item, so the item is then wrapped in a
            // NewFileCodeModel instead.
            return projectItem.FileCodeModel ?? new NewFileCodeModel(projectItem);
        }

        public override string Caption
        {
            get
            {
                // Only the file name is shown: a path ending in Foo.cs and project App give
                // "Include existing file Foo.cs into project App."
                return string.Format("Include existing file {0} into project {1}.",
                    Path.GetFileName(this.fileName), this.project.Name);
            }
        }

        public override bool IsLongRunning
        {
            get { return false; }
        }
    }
}
