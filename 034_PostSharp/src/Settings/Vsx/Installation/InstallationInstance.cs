/*
 * Holds a Visual Studio instance and a package, both fixed at construction; the protected
 * constructor means objects exist only through derived classes.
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
    internal class InstallationInstance
    {
        /// <summary>
        /// Reference marks the package as an object this instance points to, not a child part of
        /// its immutable object graph.
        /// </summary>
        [Reference]
        public VsxPackage Package { get; }

        [Reference]
        public VisualStudioInstance VisualStudioInstance { get; }

        protected InstallationInstance(VisualStudioInstance visualStudioInstance, VsxPackage package)
        {
            this.VisualStudioInstance = visualStudioInstance;
            this.Package = package;
        }
    }
}
