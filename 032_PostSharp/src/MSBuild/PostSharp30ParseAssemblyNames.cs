namespace PostSharp.MSBuild
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.Loader;
    using System.Text.RegularExpressions;
    using Microsoft.Build.Framework;
    using Microsoft.Build.Utilities;

    /// <summary>
    /// MSBuild task used to filter a list of assembly names.
    /// </summary>
    public class PostSharp30ParseAssemblyNames : Task
    {
        /// <summary>
        /// Gets or sets the list of assembly names to filter.
        /// </summary>
        [Required]
        public ITaskItem[] AssemblyNames { get; set; }

        /// <summary>
        /// Gets or sets the filter as a regular expression.
        /// </summary>
        public string Filter { get; set; }

        /// <summary>
        /// Gets or sets the name of the file (without extension) for which assembly names are being filtered.
        /// </summary>
        [Required]
        public string FilterFileName { get; set; }

        /// <summary>
        /// Gets or sets the filtered list of assembly names, including breakdown
        /// into name attributes.
        /// </summary>
        [Output]
        public ITaskItem[] FilteredAssemblyNames { get; set; }

        /// <inheritdoc />
        public override bool Execute()
        {
            Regex filterRegex;
            if (!string.IsNullOrEmpty(this.Filter))
            {
                filterRegex = new Regex(this.Filter, RegexOptions.IgnoreCase);
            }
            else
            {
                filterRegex = null;
            }

            List<ITaskItem> assemblyNames = new List<ITaskItem>();

            foreach (ITaskItem item in this.AssemblyNames)
            {
                // Only items whose file name without extension equals FilterFileName, ignoring
                // case, are considered; all others are dropped silently.
                if (string.Equals(this.FilterFileName, Path.GetFileNameWithoutExtension(item.ItemSpec), StringComparison.OrdinalIgnoreCase))
                {
                    string fusionName = item.GetMetadata("FusionName");
                    if (string.IsNullOrEmpty(fusionName))
                    {
                        // Without FusionName metadata the name is read from the file itself, which
                        // throws if the file is missing or not an assembly; that is not caught
                        // below.
                        fusionName = AssemblyLoadContext.GetAssemblyName(item.ItemSpec).ToString();
                    }

                    // With no filter every matching item passes; the regex is unanchored, so it
                    // matches anywhere in the full name.
                    if (filterRegex != null && !filterRegex.IsMatch(fusionName))
                    {
                        this.Log.LogMessage(MessageImportance.Low, "Assembly name '{0}' does not match the filter.", fusionName);
                        continue;
                    }

                    this.Log.LogMessage(MessageImportance.Low, "Assembly name '{0}' does match the filter.", fusionName);

                    try
                    {
                        AssemblyName assemblyName = new AssemblyName(fusionName);
                        TaskItem newItem = new TaskItem(item.ItemSpec);
                        newItem.SetMetadata("Name", assemblyName.Name);
                        // Copies the original metadata, so this stays empty when the name was read
                        // from the file.
                        newItem.SetMetadata("FusionName", item.GetMetadata("FusionName"));
                        if (assemblyName.Version != null)
                        {
                            newItem.SetMetadata("Version", assemblyName.Version.ToString());
                            newItem.SetMetadata("MajorVersion", string.Format("{0}.{1}", assemblyName.Version.Major, assemblyName.Version.Minor));
                        }

                        assemblyNames.Add(newItem);
                    }
                    catch (ArgumentException ex)
                    {
                        // An unparsable name is only a warning: the item is skipped and the task
                        // still succeeds.
                        this.Log.LogWarning("Cannot parse assembly name '{0}': {1}", item.ItemSpec, ex.Message);
                    }
                }
            }

            this.FilteredAssemblyNames = assemblyNames.ToArray();
            return true;
        }
    }
}
