/*
 * Outputs the parent of the folder that holds the assembly defining this task. With the assembly
 * at C:\x\bin\t.dll, Directory is C:\x.
 */
using System.IO;
using System.Reflection;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace PostSharp.MSBuild
{
    public sealed class PostSharp30GetDirectory : Task
    {
         [Output]
        public ITaskItem Directory
        {
            get;
            set;
            
        }

        public override bool Execute()
        {
            this.Directory =
                new TaskItem(
                    Path.GetDirectoryName(
                        Path.GetDirectoryName( Path.GetFullPath( this.GetType().Assembly.Location ) ) ) );

            return true;
        }

    }
}
