/*
 * Exports an editor listener for text documents that stores the imported outlining manager service
 * in each new view's property bag under a private key, and exports an adornment layer named
 * "PostSharp".
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Common.Ui;
using PostSharp.VisualStudio.Tools;
using System;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Outlining;
using Microsoft.VisualStudio.Utilities;

namespace PostSharp.VisualStudio.View.Markers
{
    [Export( typeof(IWpfTextViewCreationListener))]
    [ContentType( "text" )]
    [TextViewRole( PredefinedTextViewRoles.Document)]
    [ThreadAffine]
   public sealed class TextMarkerLayerFactory : IWpfTextViewCreationListener
    {
       [Export]
       [Name( "PostSharp" )]
       [Order( Before = "Text" )]
       [Reference]
       public AdornmentLayerDefinition EditorAdornmentLayer;

       [Import]
       [Reference]
       public IOutliningManagerService OutliningManager { get; set; }

        /// <summary>
        /// Must equal the Name attribute on the layer above; change both together.
        /// </summary>
        public const string AdornmentLayerName = "PostSharp";

       /// <summary>
       /// The key matches by reference, so only code holding this object can read the stored entry.
       /// </summary>
       internal static readonly object OutliningManagerProperty = new object();

       public void TextViewCreated( IWpfTextView textView )
       {
           try
           {
               // Overwrites any earlier entry under this key.
               textView.Properties[OutliningManagerProperty] = this.OutliningManager;
           }
           catch (Exception e)
           {
              // Failures are reported here rather than thrown into the editor.
              ExceptionReporter.ReportException( e );
           }
       }
    }
}
