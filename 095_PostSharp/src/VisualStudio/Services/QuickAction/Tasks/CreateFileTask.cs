using System.IO;

using EnvDTE;

using PostSharp.VisualStudio.Utils;
using PostSharp.Constraints;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction.Tasks
{
    internal class CreateFileTask : OpenFileTask
    {
        [Reference]
        private readonly Project project;
        private readonly string fileName;

        protected override FileCodeModel GetFileCodeModel()
        {
            // Find the template file in the extension directory.
            string templatePath = Path.GetDirectoryName( this.GetType().Assembly.Location ) + "\\" + 
                Path.GetFileName( this.fileName );

            // Add the file to the project.
            ProjectItem newFile = this.project.ProjectItems.AddFromFileCopy(templatePath);

            // Set the name of the new file.
            newFile.Properties.Item("FileName").Value = this.fileName;

            if (newFile.FileCodeModel == null)
            {
                // For non-code files, we need to return an object anyway.
                return new NewFileCodeModel( newFile );
            }
            else
            {
                return newFile.FileCodeModel;
            }
        }

        public override string Caption => "Create file " + this.fileName + " in project " + this.project.Name + ".";

        public override bool IsLongRunning => false;
    }
}
