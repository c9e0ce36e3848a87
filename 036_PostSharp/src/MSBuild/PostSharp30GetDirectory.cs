using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System.IO;


namespace PostSharp.MSBuild
{
    /// <summary>
    /// Provides PostSharp base path to the build script.
    /// Sets the <see cref="Directory"/> property to the directory extracted from the
    /// physical location of the current assembly.
    /// </summary>
    public sealed class PostSharp30GetDirectory : Microsoft.Build.Utilities.Task
    {
        ITaskItem directory;

        /// <summary>
        /// Gets the PostSharp base directory, guessed from 
        /// <c>GetType().Assembly.Location</c>.
        /// </summary>
        [Output]
        public ITaskItem Directory
        {
            get { return this.directory; }
            set { this.directory = value; }
        }

        public override bool Execute()
        {
            // Two levels up from the assembly file. The first GetDirectoryName gives its folder
            // and the second gives that folder's parent, e.g. C:\P\bin\x.dll gives C:\P.
            directory = new TaskItem( Path.GetDirectoryName( Path.GetDirectoryName( Path.GetFullPath( this.GetType().Assembly.Location ) ) ) );
            return true;
        }
    }
}
