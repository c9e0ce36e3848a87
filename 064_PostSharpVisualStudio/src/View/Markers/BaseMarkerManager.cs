/*
 * Keeps editor text markers in step with the solution's aspect model and the user's show-markers
 * option. The constructor gets its services from the site and subscribes to document open and
 * close, option changes and solution updates. Derived classes decide how markers are added and
 * removed, and this base class decides when. Solution updates are timestamped and queued through
 * the UI service, where a refresh clears all markers and then re-adds them to each open document.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using EnvDTE;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services;
using IServiceProvider = System.IServiceProvider;


namespace PostSharp.VisualStudio.View.Markers
{
  public abstract class BaseMarkerManager
  {
    /// <summary>
    /// Holds the option value last acted on, so an option change that leaves ShowTextMarkers the
    /// same does nothing.
    /// </summary>
    private bool markersVisible;
    private DateTime lastTimeSourceUpdated = DateTime.MinValue;
    private DateTime lastTimeMarkerRefreshed = DateTime.MinValue;
    private readonly DocumentTable documentTable;
    private readonly IModelService modelService;
    private readonly IOptionsService optionsService;
    private readonly IUIService uiService;

    protected BaseMarkerManager( IServiceProvider site )
    {
      ServiceProviderHelper.GetService( site, out this.optionsService );
      ServiceProviderHelper.GetService( site, out this.modelService );
      ServiceProviderHelper.GetService( site, out this.uiService );
      this.documentTable = new DocumentTable( site );
      // Seeded before subscribing, so the first Changed event is compared with the starting state.
      this.markersVisible = this.optionsService.GeneralOptions.ShowTextMarkers;

      this.documentTable.DocumentOpened += this.OnDocumentOpened;
      this.documentTable.DocumentClosed += this.OnDocumentClosed;
      this.optionsService.GeneralOptions.Changed += this.OnGeneralOptionsChanged;
      this.modelService.Solution.Updated += this.OnSourceUpdated;
    }

    private void OnGeneralOptionsChanged( object sender, EventArgs e1 )
    {
      Trace.TraceInformation( "Global options changed." );

      if ( this.markersVisible != this.optionsService.GeneralOptions.ShowTextMarkers )
      {
        // Markers were shown, so the option was just turned off; otherwise it was turned on and
        // every open document gets markers.
        if ( this.markersVisible )
          this.RemoveMarkers();
        else
          this.RefreshTextMarkers();

        this.markersVisible = this.optionsService.GeneralOptions.ShowTextMarkers;
      }
    }

    [ExceptionHandler]
    private void OnDocumentOpened( object sender, DocumentEventArgs e )
    {
      Trace.TraceInformation( "Document opened." );
      
      if ( !this.optionsService.GeneralOptions.ShowTextMarkers )
        return;

      if ( this.modelService.Solution.AspectClasses.Count == 0 )
      {
        Trace.TraceInformation( "Don't add markers: no aspect loaded." );
        return;
      }

      // Passes immediate as false here, while RefreshTextMarkers passes true.
      this.AddMarkers( e.Document, false );


    }

    [ExceptionHandler]
    private void OnDocumentClosed( object sender, DocumentEventArgs e )
    {
      Trace.TraceInformation( "Document closed." );
      this.RemoveMarkers( e.Document );
    }

    protected abstract void AddMarkers( DocumentInfo document, bool immediate );

    protected abstract void RemoveMarkers();

    protected abstract void RemoveMarkers( DocumentInfo document );

    private void OnSourceUpdated( object sender, EventArgs e )
    {
      // The stamp is taken at event time, before the queued callback runs.
      this.lastTimeSourceUpdated = DateTime.Now;
      this.uiService.BeginInvoke( (Action) this.OnSourceUpdatedImpl );
    }

    private void OnSourceUpdatedImpl()
    {
      // Collapses bursts: updates at t1 and t2 queue two callbacks, the first runs at t3 and sets
      // the refresh time to t3, and the second sees t2 < t3 and skips.
      if ( this.lastTimeSourceUpdated < this.lastTimeMarkerRefreshed )
        return;

      this.lastTimeMarkerRefreshed = DateTime.Now;

      if ( this.optionsService.GeneralOptions.ShowTextMarkers )
        this.RefreshTextMarkers();
    }

    private void RefreshTextMarkers()
    {
      Trace.TraceInformation( "Refreshing markers inside all opened documents." );

      // Runs before the aspect check, so stale markers are cleared even when nothing will be
      // re-added.
      this.RemoveMarkers();

      if ( this.modelService.Solution == null || this.modelService.Solution.AspectClasses.Count == 0 )
      {
        Trace.TraceInformation( "Don't add markers: no aspect loaded." );
        return;
      }


      if ( this.documentTable.Documents != null )
      {
        foreach ( DocumentInfo document in this.documentTable.Documents )
        {
          Trace.TraceInformation( "Adding markers to document {0}.", document );
          this.AddMarkers( document, true );
        }
      }
    }
  }
}
