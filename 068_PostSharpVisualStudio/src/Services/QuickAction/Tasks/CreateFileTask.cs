/*
 * Creates a project file by copying a template of the same name from this assembly's folder, then
 * gives the base task a code model for it.
 */
using System.IO;

namespace PostSharp.VisualStudio.Services.QuickAction.Tasks
{
    using PostSharp.Extensibility;
    using PostSharp.Patterns.Model;
    using PostSharp.Patterns.Threading;
    using PostSharp.VisualStudio.Utils;
    using EnvDTE;

    [Immutable]
    class CreateFileTask : OpenFileTask
    {
        [Reference]
        private readonly Project project;
        private readonly string fileName;

        protected override FileCodeModel GetFileCodeModel()
        {
            // Only the name part of fileName is used: "Sub\Foo.cs" resolves to "<assembly
            // folder>\Foo.cs".
            var templateFileName = Path.GetDirectoryName(this.GetType().Assembly.Location) + "\\" + Path.GetFileName(this.fileName);
            var projectItem = this.project.ProjectItems.AddFromFileCopy(templateFileName);
            projectItem.Properties.Item("FileName").Value = this.fileName;

            // Items without a code model are wrapped, so this method never returns null.
            if (projectItem.FileCodeModel == null)
            {
                return new NewFileCodeModel(projectItem);
            }
            else
            {
                return projectItem.FileCodeModel;
            }
        }

        public override string Caption => $"Create file {this.fileName} in project {this.project.Name}.";

        public override bool IsLongRunning => false;
    }
}
