namespace PostSharp.MSBuild {
    using System.IO;
    using Microsoft.Build.Framework;
    using Microsoft.Build.Utilities;

    /// <summary>
    /// Gets the current project directory.
    /// </summary>
    public sealed class PostSharp21GetCurrentProjectDirectory : Microsoft.Build.Utilities.Task {
        private ITaskItem directory;

        /// <summary>
        /// Gets the directory.
        /// </summary>
        /// <value>The directory.</value>
        [Output]
        public ITaskItem Directory {
            get { return this.directory; }
            set { this.directory = value; }
        }

        /// <summary>
        /// Executes this task.
        /// </summary>
        /// <returns><b>True</b> when successful, <b>False</b> otherwise.</returns>
        public override bool Execute() {
            FileInfo projectFile = new FileInfo(BuildEngine.ProjectFileOfTaskNode);
            this.directory = new TaskItem(projectFile.Directory.FullName);

            return true;
        }
    }
}
