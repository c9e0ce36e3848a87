/*
 * Listens for newly created document text views and, for each one backed by a text document, wraps
 * the view in a TextMarkerLayer and passes it with the document's file path to a shared
 * TextViewProcessor. It also exports an adornment layer definition ordered before the predefined
 * text layer.
 */
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;

namespace PostSharp.VisualStudio.View.Markers
{
    [Export( typeof( IWpfTextViewCreationListener ) )]
    [ContentType( "text" )]
    [TextViewRole( PredefinedTextViewRoles.Document )]
    [ThreadAffine]
    public sealed class AdornmentLayerExporter : IWpfTextViewCreationListener
    {
        /// <summary>
        /// The exported layer definition takes this string as its name.
        /// </summary>
        public const string AdornmentLayerName = "PostSharp";

        /// <summary>
        /// One processor per exporter instance receives the path and layer of every view that
        /// passes the checks below.
        /// </summary>
        [Reference]
        private readonly TextViewProcessor textViewProcessor = new TextViewProcessor();

        [Export( typeof( AdornmentLayerDefinition ) )]
        [Name( AdornmentLayerName )]
        [Order( Before = PredefinedAdornmentLayers.Text )]
        [Reference]
        public AdornmentLayerDefinition EditorAdornmentLayer { get; set; }

        void IWpfTextViewCreationListener.TextViewCreated(IWpfTextView view)
        {
            // Each check logs and returns, so a view lacking a buffer, buffer properties or a
            // document gets no marker layer.
            if ( view == null )
            {
                TraceUtility.TraceInformation( "{0}.{1}: No view available.", nameof ( AdornmentLayerExporter ), nameof ( IWpfTextViewCreationListener.TextViewCreated ) );
                return;
            }

            if ( view.TextBuffer == null )
            {
                TraceUtility.TraceInformation( "{0}.{1}: Text buffer not available for view.", nameof ( AdornmentLayerExporter ), nameof ( IWpfTextViewCreationListener.TextViewCreated ) );
                return;
            }

            if ( view.TextBuffer.Properties == null )
            {
                TraceUtility.TraceInformation( "{0}.{1}: Properties not available for text buffer.", nameof ( AdornmentLayerExporter ), nameof ( IWpfTextViewCreationListener.TextViewCreated ) );
                return;
            }

            // The document is stored in the buffer's property bag under the ITextDocument type
            // key; a failed lookup yields null.
            var textDocument = view.TextBuffer.Properties.TryGetProperty<Microsoft.VisualStudio.Text.ITextDocument>( typeof( Microsoft.VisualStudio.Text.ITextDocument ), out var doc ) ? doc : null;

            if ( textDocument == null )
            {
                TraceUtility.TraceInformation( "Document not found for a view." );
                return;
            }

            var layer = new TextMarkerLayer( view );

            // Fire and forget
            this.textViewProcessor.OnTextViewCreatedAsync( textDocument.FilePath, layer );
        }
    }
}
