/*
 * Attaches an XmlSchemaLoader to editable text views of PostSharp configuration files when Visual
 * Studio creates them. MEF supplies the editor adapters service through the importing constructor.
 * VsTextViewCreated turns the native view adapter into a WPF view and reads the ITextDocument from
 * the buffer's property bag. It stops with a trace warning at the first missing piece or
 * non-matching path.
 */
using System;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Utilities;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;

namespace PostSharp.VisualStudio.Utils
{
    /// <summary>
    /// MEF calls this listener only for editable views whose content type is postsharp.config.
    /// </summary>
    [Export(typeof(IVsTextViewCreationListener))]
    [Immutable]
    [ContentType("postsharp.config")]
    [Name("PostSharp configuration file schema loader")]
    [TextViewRole(PredefinedTextViewRoles.Editable)]
    public class XmlSchemaLoaderFactory : IVsTextViewCreationListener
    {
        [Reference] private readonly IVsEditorAdaptersFactoryService adaptersFactory;

        [ImportingConstructor]
        public XmlSchemaLoaderFactory(IVsEditorAdaptersFactoryService adaptersFactory)
        {
            this.adaptersFactory = adaptersFactory;
        }

        public void VsTextViewCreated(IVsTextView textViewAdapter)
        {
            var wpfTextView = this.adaptersFactory.GetWpfTextView(textViewAdapter);

            if (wpfTextView == null)
            {
                TraceUtility.TraceWarning("XmlSchemaLoaderFactory: Cannot create ITextView from textViewAdapter.");
                return;
            }

            // The buffer property bag stores the document under the ITextDocument type key.
            // Buffers without a file behind them have no such entry.
            if (!wpfTextView.TextBuffer.Properties.TryGetProperty<ITextDocument>(typeof(ITextDocument),
                out var textDocument))
            {
                TraceUtility.TraceWarning("XmlSchemaLoaderFactory: Cannot get ITextDocument from wpfTextView.");
                return;
            }

            if (string.IsNullOrEmpty(textDocument.FilePath))
            {
                TraceUtility.TraceWarning("XmlSchemaLoaderFactory: FilePath is empty");
                return;
            }

            // Only paths ending in .config are filtered by name. For example, web.config is
            // rejected and PostSharp.config is accepted, while a path ending in another extension
            // passes through.
            if (textDocument.FilePath.EndsWith(".config", StringComparison.InvariantCultureIgnoreCase) &&
                !textDocument.FilePath.EndsWith("postsharp.config", StringComparison.OrdinalIgnoreCase))
            {
                TraceUtility.TraceWarning(
                    "XmlSchemaLoaderFactory: {0} is not PostSharp configuration file.",
                    textDocument.FilePath);
                return;
            }

            // Keyed by the XmlSchemaLoader type in the view's property bag, so other code can look
            // the loader up from the view.
            wpfTextView.Properties.AddProperty(typeof(XmlSchemaLoader),
                new XmlSchemaLoader(textViewAdapter, wpfTextView));
        }
    }
}
