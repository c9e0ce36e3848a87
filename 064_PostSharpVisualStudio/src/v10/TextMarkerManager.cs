/*
 * Implements the marker manager for the WPF editor by keeping one TextMarkerLayer per open
 * document window frame. Adding a document builds a layer over its WPF text view and code model.
 * Removing a document disposes its layer, and removing all markers disposes every layer and
 * empties the table. Editor services from the component model are fetched lazily and cached.
 */
using System.Collections.Generic;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services;
using System;
using PostSharp.VisualStudio.View.Markers;

namespace PostSharp.VisualStudio.v10
{
  public class TextMarkerManager : BaseMarkerManager
  {
    /// <summary>
    /// Keyed by window frame; each frame has at most one layer, which this manager disposes when it
    /// is removed.
    /// </summary>
    private readonly Dictionary<IVsWindowFrame, TextMarkerLayer> layers = new Dictionary<IVsWindowFrame, TextMarkerLayer>();
    private readonly ICodeParsingService codeParsingService;
    private IVsEditorAdaptersFactoryService editorFactory;

    public TextMarkerManager( IServiceProvider site )
      : base( site )
    {
      System.Diagnostics.Trace.TraceInformation("Instantiating TextMarkerManager.");
      // Kept for the lazy component model lookups in QuickInfoBroker and GetEditorFactory.
      this.site = site;

      ServiceProviderHelper.GetService( site, out this.codeParsingService );
    }

    private readonly IServiceProvider site;
    private IQuickInfoBroker quickInfoBroker;


    internal ICodeParsingService CodeParsingService
    {
      get
      {
        return this.codeParsingService;
      }
    }


    [RequireGuiThread]
    internal IQuickInfoBroker QuickInfoBroker
    {
      get
      {

        // Fetched from the component model on first access only, then reused.
        if ( this.quickInfoBroker == null )
        {
          IComponentModel cm = (IComponentModel)ServiceProviderHelper.GetServiceChecked( site, typeof (SComponentModel) );
          this.quickInfoBroker = cm.GetService<IQuickInfoBroker>();
        }
        return this.quickInfoBroker;
      }
    }

    private IVsEditorAdaptersFactoryService GetEditorFactory()
    {
      if ( this.editorFactory == null )
      {
        IComponentModel cm = (IComponentModel)
          ServiceProviderHelper.GetServiceChecked( site, typeof (SComponentModel) );

        this.editorFactory = cm.GetService<IVsEditorAdaptersFactoryService>();

      }

      return this.editorFactory;
    }

    [RequireGuiThread]
    protected override void AddMarkers( Model.Code.DocumentInfo document, bool immediate )
    {
      // A frame that already has a layer is skipped, so repeated open or refresh calls never stack
      // a second layer on the same view.
      if ( this.layers.ContainsKey( document.Frame ) )
        return; // Layer already exists.

      IVsTextView textView;
      ExceptionHandler.ThrowOnFailure( document.CodeWindow.GetPrimaryView( out textView ),
                                       "IVsCodeWindow.GetPrimaryFailed." );

      // Converts the code window's IVsTextView into the WPF text view the layer works on.
      IWpfTextView wpfTextView = this.GetEditorFactory().GetWpfTextView( textView );

      

      // The layer is handed this manager along with the file's code model and the view.
      TextMarkerLayer layer = new TextMarkerLayer( this, document.FileCodeModel, wpfTextView );

      // Only calls with immediate set to true update the layer here; layers for newly opened
      // documents are created without an Update call.
      if ( immediate )
        layer.Update();

      this.layers.Add( document.Frame, layer );
      
    }

    [RequireGuiThread]
    protected override void RemoveMarkers()
    {
      // Each layer is disposed before the table is cleared, so none stays attached to its view.
      foreach ( TextMarkerLayer layer in this.layers.Values )
      {
        layer.Dispose();
      }

      this.layers.Clear();
    }

    [RequireGuiThread]
    protected override void RemoveMarkers( DocumentInfo documentInfo )
    {
      TextMarkerLayer layer;
      // A frame with no layer, such as one opened while markers were off, is ignored.
      if ( this.layers.TryGetValue( documentInfo.Frame, out layer ) )
      {
        layer.Dispose();
        this.layers.Remove( documentInfo.Frame );
      }
    }
  }
}
