namespace PostSharp.MSBuild
{
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.Build.Framework;
    using PostSharp.Compiler.Client;

    /// <summary>
    /// Gets the list of search paths for plugins located in NuGet packages.
    /// </summary>
    public class PostSharp30GetPlugInSearchPath : Microsoft.Build.Utilities.Task
    {
        /// <summary>
        /// Gets or sets the list of reference paths (referenced assemblies).
        /// </summary>
        [Required]
        public ITaskItem[] ReferencePaths { get; set; }

        /// <summary>
        /// Gets or sets the list of plugin search paths.
        /// </summary>
        [Output]
        public ITaskItem[] PlugInSearchPaths { get; set; }

        /// <inheritdoc />
        public override bool Execute()
        {
            PlugInsHelper plugInsHelper = new PlugInsHelper();
            // Search paths come from the referenced assemblies' paths; the task always returns
            // true.
            IEnumerable<string> plugInsPaths = plugInsHelper.GetPlugInSearchPaths(this.ReferencePaths.Select(r => r.ItemSpec));

            this.PlugInSearchPaths = plugInsPaths.Select(p => new Microsoft.Build.Utilities.TaskItem(p)).ToArray();

            return true;
        }
    }
}
