/*
 * MSBuild task that turns items carrying FusionName metadata into output items holding the parsed
 * simple name and version. Execute makes one pass: it builds an optional case-insensitive filter,
 * skips unnamed items, keeps the names the filter matches, parses each with AssemblyName, and
 * publishes the results in input order through FilteredAssemblyNames.
 */
using System.Collections.Generic;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System.Text.RegularExpressions;
using System;
using System.Reflection;

namespace PostSharp.MSBuild
{
	
	/// <summary>
	/// MSBUILD Task that parses strong assembly names and extracts their major version.
	/// </summary>
	public class PostSharp30ParseAssemblyNames : Task
	{
		/// <summary>
		/// Full item names.
		/// </summary>
		[Required]
		public ITaskItem[] AssemblyNames { get; set; }

		/// <summary>
		/// Name filter.
		/// </summary>
		public string Filter { get; set; }

		/// <summary>
		/// Output item group.
		/// </summary>
		[Output]
		public ITaskItem[] FilteredAssemblyNames { get; set; }

		/// <summary>
		/// Execution method.
		/// </summary>
		/// <returns></returns>
		public override bool Execute()
		{
			// An empty or missing Filter leaves regex null, which lets every named item through;
			// otherwise IsMatch succeeds on a match anywhere in the fusion name unless the pattern
			// is anchored.
			Regex regex;
			if (!string.IsNullOrEmpty( Filter ))
				regex = new Regex( Filter, RegexOptions.IgnoreCase );
			else
				regex = null;

			List<ITaskItem> filteredAssemblyNames = new List<ITaskItem>();

			foreach ( ITaskItem assemblyName in AssemblyNames )
			{
				string fusionName = assemblyName.GetMetadata( "FusionName" );
				// Items lacking FusionName cannot be parsed, so they are dropped with only a
				// low-importance message rather than a warning.
				if (string.IsNullOrEmpty( fusionName ))
				{
					Log.LogMessage( MessageImportance.Low, "No FusionName for '{0}'.", assemblyName.ItemSpec );
					continue;
				}

				if ( regex == null || regex.IsMatch( fusionName ) )
				{
					Log.LogMessage( MessageImportance.Low, "Assembly name '{0}' does matches the filter.", fusionName );
					try
					{
						AssemblyName parsedName = new AssemblyName( fusionName );

						// The output item reuses the input ItemSpec but carries only the metadata
						// set below, not the input item's other metadata.
						TaskItem outputAssemblyName = new TaskItem( assemblyName.ItemSpec );
						outputAssemblyName.SetMetadata( "Name", parsedName.Name );
						outputAssemblyName.SetMetadata( "FusionName", assemblyName.GetMetadata("FusionName") );

						if (parsedName.Version != null)
						{
							outputAssemblyName.SetMetadata( "Version", parsedName.Version.ToString() );
							// MajorVersion keeps major and minor only, so a parsed version
							// 4.0.30319.1 yields "4.0"; when the name has no version, neither key
							// is set.
							outputAssemblyName.SetMetadata( "MajorVersion", string.Format( "{0}.{1}", parsedName.Version.Major, parsedName.Version.Minor ) );
						}

						filteredAssemblyNames.Add( outputAssemblyName );
					}
					catch ( ArgumentException argumentException )
					{
						// A name that AssemblyName rejects with ArgumentException is dropped with
						// a warning, and the loop continues with the next item.
						Log.LogWarning( "Cannot parse assembly name '{0}': {1}", assemblyName.ItemSpec, argumentException.Message );
					}

				}
				else
				{
					Log.LogMessage( MessageImportance.Low, "Assembly name '{0}' does not match the filter.", fusionName );
				}
			}

			FilteredAssemblyNames = filteredAssemblyNames.ToArray();

			// The task reports success even when items were skipped or warned about.
			return true;
		}

	}
}
