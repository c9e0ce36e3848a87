/*
 * An MSBuild task that picks, from AssemblyNames, the items whose file name without extension
 * equals FilterFileName. It can further narrow them with a case-insensitive regular expression
 * applied to the assembly's display name, taken from the FusionName metadata or otherwise read
 * from the file itself. Each match that parses as an AssemblyName becomes a new item with the same
 * ItemSpec and Name, FusionName, Version and MajorVersion metadata. All of these go to
 * FilteredAssemblyNames. An unparsable name only logs a warning, so when the loop completes the
 * task returns true.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace PostSharp.MSBuild
{
    public class PostSharp30ParseAssemblyNames : Task
    {
        [ Required ]
        public ITaskItem[] AssemblyNames { get; set; }

        public string Filter { get; set; }

        [ Required ]
        public string FilterFileName { get; set; }

        [ Output ]
        public ITaskItem[] FilteredAssemblyNames { get; set; }

        [ SuppressMessage( "Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Must not kill MSBuild." ) ]
        public override bool Execute()
        {
            // A null filter means every fusion name passes the check below.
            Regex filter;

            if ( !string.IsNullOrEmpty( this.Filter ) )
            {
                filter = new Regex( this.Filter, RegexOptions.IgnoreCase );
            }
            else
            {
                filter = null;
            }

            List<ITaskItem> filteredAssemblyNames = new List<ITaskItem>();

            foreach ( ITaskItem assemblyName in this.AssemblyNames )
            {
                // The comparison ignores case, so an ItemSpec of "C:\lib\Foo.dll" matches a
                // FilterFileName of "foo"; other items are skipped without a message.
                if ( string.Equals( this.FilterFileName, Path.GetFileNameWithoutExtension( assemblyName.ItemSpec ), StringComparison.OrdinalIgnoreCase ) )
                {
                    string fusionName = assemblyName.GetMetadata( "FusionName" );

                    if ( string.IsNullOrEmpty( fusionName ) )
                    {
                        // This reads the assembly manifest from the file at ItemSpec. It lies
                        // outside the try below, so a failure here is not turned into a warning.
                        fusionName = AssemblyName.GetAssemblyName( assemblyName.ItemSpec ).ToString();
                    }

                    if ( ( filter == null ) || ( filter.IsMatch( fusionName ) ) )
                    {

                        this.Log.LogMessage( MessageImportance.Low, "Assembly name '{0}' does matches the filter.", fusionName );

                        try
                        {
                            AssemblyName parsed = new AssemblyName( fusionName );
                            TaskItem parsedItem = new TaskItem( assemblyName.ItemSpec );
                            parsedItem.SetMetadata( "Name", parsed.Name );
                            // This copies the input item's own FusionName metadata, so it stays
                            // empty when the name was read from the file.
                            parsedItem.SetMetadata( "FusionName", assemblyName.GetMetadata( "FusionName" ) );

                            if ( parsed.Version != null )
                            {
                                parsedItem.SetMetadata( "Version", parsed.Version.ToString() );
                                parsedItem.SetMetadata( "MajorVersion",
                                                        string.Format( "{0}.{1}", parsed.Version.Major, parsed.Version.Minor ) );
                            }

                            filteredAssemblyNames.Add( parsedItem );
                        }
                        catch ( ArgumentException exception )
                        {
                            // The item is dropped and the build goes on.
                            this.Log.LogWarning( "Cannot parse assembly name '{0}': {1}", assemblyName.ItemSpec, exception.Message );
                        }
                    }
                    else
                    {
                        this.Log.LogMessage( MessageImportance.Low, "Assembly name '{0}' does not match the filter.", fusionName );
                    }
                }
            }

            // When nothing matches, the output is an empty array, not null.
            this.FilteredAssemblyNames = filteredAssemblyNames.ToArray();

            return true;
        }
    }
}
