/*
 * Exports a named editor adornment layer for text document views, ordered before the predefined
 * text layer. The class is also exported as a text view creation listener, but its creation hook
 * does nothing.
 */
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using PostSharp.Patterns.Diagnostics;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System.ComponentModel.Composition;

namespace PostSharp.VisualStudio.View.Markers
{
    /// <summary>
    /// Exports PostSharp adornment layers.
    /// </summary>
    [ContentType( "text" )]
    [TextViewRole( PredefinedTextViewRoles.Document )]
    [Export( typeof( IWpfTextViewCreationListener ) )]
    [ThreadAffine]
    public sealed class AdornmentLayerExporter : IWpfTextViewCreationListener
    {
        /// <summary>
        /// The Name attribute below uses this constant, so the layer is identified by this string.
        /// </summary>
        public const string AdornmentLayerName = "PostSharp";

        /// <summary>
        /// The property's value is never set or read here; the layer is defined by the export and
        /// its attributes.
        /// </summary>
        [Export]
        [Name( AdornmentLayerName )]
        [Order( Before = PredefinedAdornmentLayers.Text )]
        [Reference]
        public AdornmentLayerDefinition EditorAdornmentLayer { get; set; }

        /// <summary>
        /// Does nothing when a view is created.
        /// </summary>
        void IWpfTextViewCreationListener.TextViewCreated( IWpfTextView textView ) { }
    }
}
