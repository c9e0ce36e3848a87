/*
 * Exports a MEF Quick Info source provider for all "text" buffers, ordered after the default
 * source. It returns no source until the package reports full initialization, then resolves the
 * source from the Visual Studio component model.
 */
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;
using PostSharp.Settings;

namespace PostSharp.VisualStudio.View.QuickInfo
{
    [Name("PostSharp QuickInfo Source")]
    [ContentType("text")]
    [Order(After = "default")]
    [Export(typeof(IQuickInfoSourceProvider))]
    public class QuickInfoSourceProvider : IQuickInfoSourceProvider
    {
        public IQuickInfoSource TryCreateQuickInfoSource( ITextBuffer textBuffer )
        {
            if (!VsPackageInitializationHandler.FullyInitialized)
            {
                TraceUtility.TraceInformation("VSPackage is not fully initialized yet, cannot create IQuickInfoSource instance.");
                // A null return means this buffer gets no source from this provider.
                return null;
            }

            // The source comes from the MEF container rather than being constructed here, so its
            // imports are filled; the text buffer is not passed to it.
            IComponentModel componentModel = (IComponentModel) ServiceProvider.GlobalProvider.GetService(typeof(SComponentModel));
            return componentModel.GetService<IQuickInfoSource>();
        }
    }
}
