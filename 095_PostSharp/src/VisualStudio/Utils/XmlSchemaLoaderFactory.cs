/*
 * A MEF-exported listener that runs when an editable text view for the postsharp.config content
 * type is created. It converts the view adapter to a WPF view, reads the ITextDocument from the
 * buffer's properties and checks the file path. If all checks pass, it attaches an XmlSchemaLoader
 * to the view. When any step fails, it logs a warning and leaves the view unchanged.
 */
using EnvDTE;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Text.Editor;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using Microsoft.VisualStudio.TextManager.Interop;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Utilities;
using System;
using Microsoft.VisualStudio.Text;

namespace PostSharp.VisualStudio.Utils
{
    [Immutable]
    [ContentType("postsharp.config")]
    [Name("PostSharp configuration file schema loader")]
    [Export(typeof(IVsTextViewCreationListener))]
    [TextViewRole(PredefinedTextViewRoles.Editable)]
    public class XmlSchemaLoaderFactory : IVsTextViewCreationListener
    {
        [Reference]
        private readonly IVsEditorAdaptersFactoryService adaptersFactory;

        [ImportingConstructor]
        public XmlSchemaLoaderFactory(IVsEditorAdaptersFactoryService adaptersFactory)
        {
            this.adaptersFactory = adaptersFactory;
        }

        public void VsTextViewCreated(IVsTextView textViewAdapter)
        {
            var wpfTextView = adaptersFactory.GetWpfTextView(textViewAdapter);

            if (wpfTextView == null)
            {
                TraceUtility.TraceWarning("XmlSchemaLoaderFactory: Cannot create ITextView from textViewAdapter.");
                return;
            }

            ITextDocument textDocument;
            // The document is found in the buffer's property bag, keyed by its type.
            if (!wpfTextView.TextBuffer.Properties.TryGetProperty(typeof (ITextDocument), out textDocument))
            {
                TraceUtility.TraceWarning("XmlSchemaLoaderFactory: Cannot get ITextDocument from wpfTextView.");
                return;
            }

            if (string.IsNullOrEmpty(textDocument.FilePath))
            {
                TraceUtility.TraceWarning("XmlSchemaLoaderFactory: FilePath is empty");
                return;
            }

            // Only .config files other than postsharp.config are rejected, so app.config is
            // skipped while my.postsharp.config and a path without a .config ending both pass; the
            // two checks use different case-insensitive comparers.
            if (textDocument.FilePath.EndsWith(".config", StringComparison.InvariantCultureIgnoreCase) && !textDocument.FilePath.EndsWith("postsharp.config", StringComparison.OrdinalIgnoreCase))
            {
                TraceUtility.TraceWarning("XmlSchemaLoaderFactory: {0} is not PostSharp configuration file.", textDocument.FilePath);
                return;
            }

            // The loader is stored in the view's properties, keyed by its own type.
            wpfTextView.Properties.AddProperty(typeof(XmlSchemaLoader), new XmlSchemaLoader(textViewAdapter, wpfTextView));
        }
    }
}
