/*
 * Pairs one Visual Studio instance with one VSX package in an immutable object. Both are marked as
 * references, so they are not held as children of this object.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Vsx.VisualStudio;

namespace PostSharp.Settings.Vsx.Installation
{
    [Immutable]
    internal class InstallationInstance
    {
        [Reference] 
        public VsxPackage Package
        {
            get;
        }

        [Reference] 
        public VisualStudioInstance VisualStudioInstance
        {
            get;
        }

        /// <summary>
        /// Stores both arguments as given, including null.
        /// </summary>
        protected InstallationInstance( VisualStudioInstance visualStudioInstance, VsxPackage package )
        {

            this.VisualStudioInstance = visualStudioInstance;
            this.Package = package;
        }
    }
}
