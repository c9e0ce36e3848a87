/*
 * Sets the Directory output to the parent of the folder containing the assembly that defines this
 * task.
 */
using System.IO;
using System.Reflection;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace PostSharp.MSBuild
{
    public sealed class PostSharpGetDirectory : Task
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
            // Two GetDirectoryName calls climb two levels: /a/b/c/Task.dll gives /a/b.
            this.directory =
                new TaskItem(
                    Path.GetDirectoryName(
                        Path.GetDirectoryName(
                            Path.GetFullPath(
                                base.GetType().GetTypeInfo().Assembly.Location
                                )
                            )
                        )
                    );
            return true;

        }
    }
}
