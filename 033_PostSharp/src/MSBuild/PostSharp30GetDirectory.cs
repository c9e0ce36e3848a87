/*
 * MSBuild task that outputs, as Directory, the parent of the folder holding the task's own
 * assembly; for C:\a\b\task.dll it yields C:\a.
 */
using System.IO;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace PostSharp.MSBuild
{
    public sealed class PostSharp30GetDirectory : Task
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
            this.directory = new TaskItem( Path.GetDirectoryName( Path.GetDirectoryName( Path.GetFullPath( this.GetType().Assembly.Location ) ) ) );
            return true;
        }



    }



}
