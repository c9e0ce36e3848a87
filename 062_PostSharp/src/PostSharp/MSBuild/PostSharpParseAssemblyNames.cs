using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace PostSharp.MSBuild
{
  /// <summary>
  /// Parses a list of <see cref="AssemblyName"/>s and adds properties (name, version...).
  /// </summary>
  public class PostSharpParseAssemblyNames : Task
  {
    /// <summary>
    /// Gets or sets a list of <see cref="ITaskItem"/>s representing assemblies. 
    /// </summary>
    [Required]
    public ITaskItem[] AssemblyNames { get; set; }

    /// <summary>
    /// Filter on the names, as a regular expresion. The regular expression is matched against the FusionName
    /// metadata.
    /// </summary>
    public string Filter { get; set; }

    [Required]
    public string FilterFileName { get; set; }

    /// <summary>
    /// Gets a list of <see cref="ITaskItem"/>s that pass the filter. Metadata will have been set to
    /// these items, i.e. <c>Name</c>, <c>FusionName</c>, <c>Version</c> and <c>MajorVersion</c>.
    /// </summary>
    [Output]
    public ITaskItem[] FilteredAssemblyNames { get; set; }

    public override bool Execute()
    {
      Regex filter;
      if ( !string.IsNullOrEmpty( this.Filter ) )
        filter = new Regex( this.Filter, RegexOptions.IgnoreCase );
      else
        filter = null;

      List<ITaskItem> filteredAssemblyNames = new List<ITaskItem>();

      foreach ( ITaskItem assemblyName in this.AssemblyNames )
      {
        if ( !string.Equals( this.FilterFileName, Path.GetFileNameWithoutExtension( assemblyName.ItemSpec ), StringComparison.OrdinalIgnoreCase ) )
        {
          continue;
        }

        string fusionName = assemblyName.GetMetadata( "FusionName" );

        if ( string.IsNullOrEmpty( fusionName ) )
        {
          fusionName = AssemblyName.GetAssemblyName( assemblyName.ItemSpec ).ToString();
        }

        if ( ( filter == null ) || filter.IsMatch( fusionName ) )
        {
          this.Log.LogMessage( MessageImportance.Low, "Assembly name '{0}' does match the filter.", fusionName );
          try
          {
            AssemblyName parsedName = new AssemblyName( fusionName );

            TaskItem newItem = new TaskItem( assemblyName.ItemSpec );
            newItem.SetMetadata( "Name", parsedName.Name );
            newItem.SetMetadata( "FusionName", fusionName );
            if ( parsedName.Version != null )
            {
              newItem.SetMetadata( "Version", parsedName.Version.ToString() );
              newItem.SetMetadata( "MajorVersion", string.Format( CultureInfo.InvariantCulture, "{0}.{1}", parsedName.Version.Major, parsedName.Version.Minor ) );
            }

            filteredAssemblyNames.Add( newItem );
          }
          catch ( ArgumentException e )
          {
            this.Log.LogWarning( "Cannot parse assembly name '{0}': {1}", assemblyName.ItemSpec, e.Message );
          }
        }
        else
          this.Log.LogMessage( MessageImportance.Low, "Assembly name '{0}' does not match the filter.", fusionName );
        
      }

      this.FilteredAssemblyNames = filteredAssemblyNames.ToArray();

      return true;
    }
  }
}
