/*
 * MSBuild task that selects the items whose file name without extension equals FilterFileName,
 * ignoring case, and then keeps those whose assembly name matches the optional case-insensitive
 * regex. The assembly name comes from the item's FusionName metadata or, when that is empty, is
 * read from the file itself. Each kept item is copied into a new item carrying Name and FusionName
 * metadata and, when a version is present, Version and a major.minor MajorVersion. The copies are
 * returned through FilteredAssemblyNames.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace PostSharp.MSBuild
{
    public class PostSharp30ParseAssemblyNames : Task
    {

        [Required]
        public ITaskItem[] AssemblyNames { get; set; }

        /// <summary>
        /// Optional regular expression; null or empty lets every name through.
        /// </summary>
        public string Filter { get; set; }

        [Required]
        public string FilterFileName { get; set; }

        [Output]
        public ITaskItem[] FilteredAssemblyNames { get; set; }


        public override bool Execute()
        {
            Regex regex;
            // A null regex tells the loop below to accept every name.
            if (!string.IsNullOrEmpty( this.Filter ))
            {
                regex = new Regex( this.Filter, RegexOptions.IgnoreCase );
            }
            else
            {
                regex = null;
            }

            List<ITaskItem> filteredAssemblyNames = new List<ITaskItem>();
            foreach (ITaskItem item in this.AssemblyNames)
            {
                if (string.Equals( this.FilterFileName, Path.GetFileNameWithoutExtension( item.ItemSpec ),
                                   StringComparison.OrdinalIgnoreCase ))
                {
                    String name = item.GetMetadata( "FusionName" );
                    if (string.IsNullOrEmpty( name ))
                        name = AssemblyName.GetAssemblyName( item.ItemSpec ).ToString();

                    if (regex == null || regex.IsMatch( name ))
                    {
                        Log.LogMessage( MessageImportance.Low, "Assembly name '{0}' does matches the filter.", name );

                        try
                        {
                            AssemblyName assemblyName = new AssemblyName( name );
                            TaskItem taskItem = new TaskItem( item.ItemSpec );
                            taskItem.SetMetadata( "Name", assemblyName.Name );
                            // Copies the original metadata as it is, so it stays empty when the
                            // name was read from the file.
                            taskItem.SetMetadata( "FusionName", item.GetMetadata( "FusionName" ) );

                            if (assemblyName.Version != null)
                            {
                                taskItem.SetMetadata( "Version", assemblyName.Version.ToString() );
                                taskItem.SetMetadata( "MajorVersion",
                                                      string.Format( "{0}.{1}", assemblyName.Version.Major,
                                                                     assemblyName.Version.Minor ) );
                            }

                            filteredAssemblyNames.Add( taskItem );
                        }
                        catch (ArgumentException exception)
                        {
                            // A name that the AssemblyName constructor rejects only logs a warning
                            // and drops that item; the remaining items are still processed.
                            Log.LogWarning( "Cannot parse assembly name '{0}': {1}", item.ItemSpec, exception.Message );
                        }
                    }
                    else
                        Log.LogMessage( MessageImportance.Low, "Assembly name '{0}' does not match the filter.", name );
                }
            }

            this.FilteredAssemblyNames = filteredAssemblyNames.ToArray();
            // Returns true even when nothing matched; an empty output array is a normal result.
            return true;
        }
    }
}
