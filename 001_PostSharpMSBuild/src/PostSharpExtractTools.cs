using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using NuGet.Frameworks;
using System;
using System.Threading;

namespace PostSharp.MSBuild
{
    /// <summary>
    /// MSBuild task that extracts the PostSharp build tools.
    /// </summary>
    public class PostSharpExtractTools : BaseTask, ICancelableTask
    {
        private CancellationTokenSource cancellationTokenSource;

        /// <summary>
        /// Gets or sets the tools framework.
        /// </summary>
        [Required]
        public string ToolsFramework { get; set; }
        /// <summary>
        /// Gets or sets the directory to which tools must be extracted.
        /// </summary>
        [Required]
        public string ToolsDirectory { get; set; }

        /// <summary>
        /// When implemented in a derived class, executes the task.
        /// </summary>
        public override bool Execute()
        {
            var cancellationTokenSource = this.cancellationTokenSource = new ();

            using ( cancellationTokenSource )
            {
                try
                {
                    var buildTools = new BuildToolsHelper( new ExtractBuildSettingsProvider( this.Logger, NuGetFramework.Parse( this.ToolsFramework ), this.ToolsDirectory ) );

                    var result = buildTools.Extract( this.cancellationTokenSource.Token );

                    return result;
                }
                catch ( OperationCanceledException )
                {
                    this.Log.LogError( "The task was canceled by the user." );

                    return false;
                }
            }
        }

        /// <summary>
        /// When implemented in a derived class, aborts the task.
        /// </summary>
        public void Cancel()
        {
            this.cancellationTokenSource?.Cancel();
        }
    }
}
