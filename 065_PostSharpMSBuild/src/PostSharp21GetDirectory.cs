/*
 * Outputs the parent of the folder that holds this task's own assembly.
 */
using System.IO;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace PostSharp.MSBuild
{
    /// <summary>
    /// Task getting the directory of the PostSharp assemblies.
    /// </summary>
    public sealed class PostSharp21GetDirectory : Task
    {
        private ITaskItem directory;

        [Output]
        public ITaskItem Directory
        {
            get { return this.directory; }
            set { this.directory = value; }
        }

        public override bool Execute()
        {
            // For an assembly at /a/b/c/t.dll, the first GetDirectoryName gives /a/b/c and the
            // second gives /a/b.
            this.directory = new TaskItem(Path.GetDirectoryName( Path.GetDirectoryName( Path.GetFullPath( this.GetType().Assembly.Location ) ) ));
            return true;
        }
    }
}
