/*
 * Extends the base pairing of a Visual Studio instance and a package with two strings, a name and
 * a reason, which the constructor stores unchanged after the base constructor runs.
 */
using PostSharp.Aspects;
using PostSharp.Aspects.Serialization;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Vsx.VisualStudio;

namespace PostSharp.Settings.Vsx.Installation
{
    [Immutable]
    internal class IneligibleInstallationInstance : InstallationInstance
    {
        public IneligibleInstallationInstance( VisualStudioInstance visualStudioInstance, VsxPackage package, string name, string reason )
            : base( visualStudioInstance, package )
        {
            this.Name = name;
            this.Reason = reason;
        }

        /// <summary>
        /// Get-only auto-properties can be assigned only in the constructor, which keeps them
        /// consistent with the Immutable attribute on the class.
        /// </summary>
        public string Reason { get; }
        public string Name { get; }
    }
}
