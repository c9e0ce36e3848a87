/*
 * Pushes global MSBuild properties gathered from every exported IBuildPropertiesSource into the
 * global project collection each time a build begins. It starts listening for build starts only
 * when the IDE reports it is initialized, and stops on dispose. Sources are lazy, so each is
 * created on the first build that reads it.
 */
using Microsoft.Build.Evaluation;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Shell;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;

namespace PostSharp.VisualStudio.Services.Build
{
  [Export( typeof( IPackageExtensionService ) )]
  [Immutable]
  internal sealed class GlobalBuildPropertiesProvider : IPackageExtensionService, IDisposable
  {
    [Reference]
    private readonly BuildEventsObserver buildEventsObserver;
    [Reference]
    private readonly IEnumerable<Lazy<IBuildPropertiesSource>> buildPropertiesSources;

    [ImportingConstructor]
    public GlobalBuildPropertiesProvider( [Required] BuildEventsObserver buildEventsObserver, [Required] IEnumerable<Lazy<IBuildPropertiesSource>> buildPropertiesSources )
    {
      this.buildEventsObserver = buildEventsObserver;
      this.buildPropertiesSources = buildPropertiesSources;
    }

    void IDisposable.Dispose()
    {
      this.buildEventsObserver.Began -= this.BuildEventsObserverOnBegan;
    }

    /// <summary>
    /// The handler is attached here rather than in the constructor, so no properties are applied
    /// before the IDE finishes initializing.
    /// </summary>
    void IPackageExtensionService.OnIdeInitialized()
    {
      this.buildEventsObserver.Began += this.BuildEventsObserverOnBegan;
    }

    private void BuildEventsObserverOnBegan( object sender, EventArgs eventArgs )
    {
      // Reading Value creates each lazy source. Sources whose value is null are skipped. Keys are
      // not deduplicated, so when two sources give the same key, the later one in the sequence is
      // applied last and wins.
      var propertyValues = this.buildPropertiesSources
        .Where( x => x.Value != null )
        .SelectMany( x => x.Value.GetProperties() )
        .ToArray();

      if ( !propertyValues.Any() )
      {
        Settings.TraceUtility.TraceInformation( "No build properties found." );
      }
      else
      {
        this.SetProperties( propertyValues );
      }
    }

    private void SetProperties( KeyValuePair<string, string>[] properties )
    {
      try
      {
        // Setting global properties would otherwise mark the loaded projects as dirty. Suppressing
        // that keeps the properties from showing up as unsaved project changes.
        ProjectCollection.GlobalProjectCollection.DisableMarkDirty = true;

        foreach ( var property in properties )
        {
          ProjectCollection.GlobalProjectCollection.SetGlobalProperty( property.Key, property.Value );
        }
      }
      finally
      {
        // Runs even if SetGlobalProperty throws. It always resets to false, whatever the value was
        // before.
        ProjectCollection.GlobalProjectCollection.DisableMarkDirty = false;
      }
    }
  }
}
