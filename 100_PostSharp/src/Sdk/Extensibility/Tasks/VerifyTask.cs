/*
 * Runs the project's verifier on the CompileTargetFileName property's file and returns true unless
 * Verify throws.
 */
namespace PostSharp.Sdk.Extensibility.Tasks
{
    using PostSharp.Sdk.CodeModel;

    public sealed class VerifyTask : Task
    {
        public override bool Execute()
        {
            Project.GetVerifier().Verify( Project.Properties["CompileTargetFileName"] );
            return true;
        }
    }
}
