using PostSharp.Hosting;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Sdk.Extensibility.Tasks
{
    /// <summary>
    /// Executes the final verification task.
    /// </summary>
    public sealed class VerifyTask : Task
    {
        /// <summary>
        /// Executes the current stage of processing.
        /// </summary>
        /// <returns>true in case of success, false in case of failure.</returns>
        public override bool Execute()
        {
            BuildEnvironment buildEnvironment = this.Project.GetBuildEnvironment();
            buildEnvironment.Verify( this.Project.Properties["CompileTargetFileName"] );

            return true;
        }
    }
}
