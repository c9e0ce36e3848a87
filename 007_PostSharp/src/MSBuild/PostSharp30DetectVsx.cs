/*
 * Sets the IsVsxInstalled output to the opposite of VsxPackageChecker.MustInstallVsx and returns
 * true.
 */
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using PostSharp.HQ.Vsx;

namespace PostSharp.MSBuild
{
    public class PostSharp30DetectVsx : Task
    {
        [Output]
        public bool IsVsxInstalled { get; private set; }

        public override bool Execute()
        {
            VsxPackageChecker xBuild = new VsxPackageChecker();

            this.IsVsxInstalled = !xBuild.MustInstallVsx();
            return true;
        }
    }
}
