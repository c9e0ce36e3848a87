/*
 * Attaches an XmlSchemaLoader to editable text views of the "postsharp.config" content type as
 * each view is created. VsTextViewCreated resolves the WPF view from the adapter, then the
 * document from its buffer properties, then the file path, and checks the file name. If any step
 * fails it traces a warning and returns without attaching a loader. When every check passes, the
 * loader is stored in the view's property collection under its own type.
 */
using System;
using System.ComponentModel.Composition;
using Microsoft.CodeAnalysis.Editor.Shared.Extensions;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Utilities;
using PostSharp.Patterns.Diagnostics;
using PostSharp.Patterns.Diagnostics.Backends.Null;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;

namespace PostSharp.VisualStudio.Utils
{
    [Immutable]
    [Export(typeof(IVsTextViewCreationListener))]
    [ContentType( "postsharp.config" )]
    [TextViewRole( PredefinedTextViewRoles.Editable )]
    [Name( "PostSharp configuration file schema loader" )]
    public class XmlSchemaLoaderFactory : IVsTextViewCreationListener
    {
        /// <summary>
        /// Converts the legacy IVsTextView adapter into the WPF text view that carries the buffer
        /// and properties.
        /// </summary>
        [Reference] private readonly IVsEditorAdaptersFactoryService adaptersFactory;

        public XmlSchemaLoaderFactory( IVsEditorAdaptersFactoryService adaptersFactory )
        {
            this.adaptersFactory = adaptersFactory;
        }

        [Log( AttributeExclude = true )]
        public void VsTextViewCreated( IVsTextView textViewAdapter )
        {
            var wpfTextView = this.adaptersFactory.GetWpfTextView( textViewAdapter );
            if ( wpfTextView == null )
            {
                TraceUtility.TraceWarning( "XmlSchemaLoaderFactory: Cannot create ITextView from textViewAdapter." );
                return;
            }

            if ( !wpfTextView.TextBuffer.Properties.TryGetProperty( typeof(ITextDocument), out ITextDocument textDocument ) )
            {
                TraceUtility.TraceWarning( "XmlSchemaLoaderFactory: Cannot get ITextDocument from wpfTextView." );
                return;
            }


            if ( string.IsNullOrEmpty( textDocument.FilePath ) )
            {
                TraceUtility.TraceWarning("XmlSchemaLoaderFactory: FilePath is empty");
                return;
            }

            // Only files ending in ".config" but not "postsharp.config" are rejected: "App.config"
            // is skipped, while "PostSharp.config" and "schema.xml" both go on.
            if ( textDocument.FilePath.EndsWith( ".config", StringComparison.InvariantCultureIgnoreCase ) &&
                !textDocument.FilePath.EndsWith( "postsharp.config", StringComparison.OrdinalIgnoreCase ) )
            {
                TraceUtility.TraceWarning("XmlSchemaLoaderFactory: {0} is not PostSharp configuration file." , textDocument.FilePath);
                return;
            }

            // AddProperty rejects a second entry under the same key, so this runs once per view.
            wpfTextView.Properties.AddProperty( typeof(XmlSchemaLoader), new XmlSchemaLoader( textViewAdapter,wpfTextView ) );
        }
    }
}
