using System.ComponentModel.Composition;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;
using PostSharp.Settings;

namespace PostSharp.VisualStudio.View.QuickInfo
{
    /// <summary>
    ///     VS <see cref="IQuickInfoSource" /> provider MEF component.
    /// </summary>
    [Export(typeof(IQuickInfoSourceProvider))]
    [Name("PostSharp QuickInfo Source")]
    [Order(After = "default")]
    [Order(After = "ReSharperQuickInfo")]
    [ContentType("text")]
    public class QuickInfoSourceProvider : IQuickInfoSourceProvider
    {
        /// <summary>
        ///     Creates a VS <see cref="IQuickInfoSource" /> instance.
        /// </summary>
        /// <param name="textBuffer">Where to create the <see cref="IQuickInfoSource" />.</param>
        public IQuickInfoSource TryCreateQuickInfoSource(ITextBuffer textBuffer)
        {
            IQuickInfoSource quickInfoSource;

            // A null return leaves the buffer with no PostSharp quick info source; the host asks
            // again for later buffers, so tooltips appear only once the package has fully loaded.
            if ( VsPackageInitializationHandler.FullyInitialized )
            {
                // Yes PostSharp is initialized, create a quick info source.
                quickInfoSource = ((IComponentModel) ServiceProvider.GlobalProvider.GetService( typeof(SComponentModel) )).GetService<IQuickInfoSource>();
            }
            else
            {
                // Resolving the source before initialization would depend on services that may not
                // be ready yet.
                TraceUtility.TraceInformation( "VSPackage is not fully initialized yet, cannot create IQuickInfoSource instance." );
                quickInfoSource = null;
            }
            // The source comes from the component model, so its imports are satisfied there rather
            // than constructed here.
            return quickInfoSource;
        }
    }
}
