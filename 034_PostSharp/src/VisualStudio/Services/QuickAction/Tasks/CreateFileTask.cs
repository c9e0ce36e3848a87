/*
 * Adds a new file to a project by copying a template and supplies its code model to the
 * OpenFileTask base class. GetFileCodeModel copies a file stored next to this assembly into the
 * project, renames it, and returns its code model.
 */
using EnvDTE;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Utils;
using System.IO;

namespace PostSharp.VisualStudio.Services.QuickAction.Tasks
{
    [Immutable]
    partial class CreateFileTask : OpenFileTask
    {
        [Reference]
        readonly Project project;
        readonly string fileName;

        protected override FileCodeModel GetFileCodeModel()
        {
            // Only the file-name part of fileName is used to find the template, so
            // "Gen\\Aspect.cs" reads "Aspect.cs" from the assembly's directory.
            string from = Path.GetDirectoryName( this.GetType().Assembly.Location ) + "\\" + Path.GetFileName( this.fileName );
            var projectItem = this.project.ProjectItems.AddFromFileCopy( from );
            projectItem.Properties.Item( "FileName" ).Value = this.fileName;

            // An item without a code model is wrapped in NewFileCodeModel, so this method never
            // returns null.
            FileCodeModel fileCodeModel = projectItem.FileCodeModel == null
                ? new NewFileCodeModel( projectItem )
                : projectItem.FileCodeModel;
            return fileCodeModel;
        }

        public override string Caption
        {
            get
            {
                string name = string.Format( "Create file {0} in project {1}.", this.fileName, this.project.Name );
                return name;
            }

        }

        public override bool IsLongRunning
        {
            get
            {
                return false;
            }
        }
    }
}
