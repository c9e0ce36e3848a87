/*
 * Adds two nested types to the Visual Studio package class: an empty ImportedServices type built
 * on AsyncInitializedObject, and an immutable ErrorMessageBoxHandler that holds a service
 * provider.
 */
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services;

namespace PostSharp.VisualStudio.Package
{
    public sealed partial class PostSharpPackage : Microsoft.VisualStudio.Shell.Package, IVsShellPropertyEvents
    {
        private partial class ImportedServices : AsyncInitializedObject
        {
        }

        #region Nested type: ErrorMessageBoxHandler

        [Immutable]
        private sealed partial class ErrorMessageBoxHandler : IAttachable
        {
            /// <summary>
            /// Marked as a reference rather than a child, so the immutable handler points to the
            /// provider without owning it.
            /// </summary>
            [Reference]
            private ServiceProvider serviceProvider;
        }

        #endregion
    }
}
