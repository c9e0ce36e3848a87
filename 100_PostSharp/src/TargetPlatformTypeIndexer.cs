/*
 * Builds an on-disk index that tells, for one target framework and binding context, which
 * reference assembly declares each type. The index is cached under a directory named from the
 * Roslyn repository hash and the framework hash. GetTypeIndexDirectory reads the type names of
 * every project reference, groups them by the lowercased first part of the full name, and writes
 * one .psmap file per group. A "success" marker file is written last. The marker is checked before
 * the work starts and again under a directory lock, so a finished index is reused and concurrent
 * writers don't both write it. File writes are retried on lock errors, and a failed build deletes
 * the whole directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using PostSharp;
using PostSharp.Extensibility;
using PostSharp.Platform.Utilities;
using PostSharp.Sdk;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Binding;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Platforms;
using PostSharp.Sdk.Utilities;

internal sealed class TargetPlatformTypeIndexer
{
	private readonly PlatformContext platformContext;
	/// <summary>
	/// Falls back to the literal "null" when the repository has no hash, so every such context
	/// shares one cache subtree.
	/// </summary>
	private readonly string platformContextHash;

	public TargetPlatformTypeIndexer( PlatformContext platformContext )
	{
		this.platformContext = platformContext;
		this.platformContextHash =
			(this.platformContext.GetRoslynAssemblyRepository().Hash ?? "null");
	}

	private string TypeIndexRootDirectory
	{
		get
		{
			// Gives Cache/TypeIndex/v11/<context hash>; changing the version segment gives a
			// separate tree, so files from another index format are never read.
			return
				Path.GetFullPath(
					Path.Combine(
						PostSharp.Platform.CommonDirectory.Cache,
						"TypeIndex",
						"v" + 11.ToString( CultureInfo.InvariantCulture ),
						this.platformContextHash ) );
		}
	}

	/// <summary>
	/// Gets the directory containing the target type index for a specified framework and binding context.
	/// </summary>
	/// <param name="framework">The target framework.</param>
	/// <param name="contextKind">The binding context.</param>
	/// <returns>The full path of the type index directory.</returns>
	private string GetTypeIndexDirectoryPath( PlatformInfo framework, BindingContext contextKind )
	{
		// Each framework and binding context pair gets its own subdirectory, named by the hash
		// that the framework computes for this platform context.
		string id = Path.GetFullPath(
			Path.Combine( this.TypeIndexRootDirectory, framework.ComputeHash( this.platformContext, contextKind ) ) );

		return id;
	}

	/// <summary>
	/// Returns the directory containing the target type index for a specified framework. Creates the index if it doesn't exist.
	/// </summary>
	[SuppressMessage( "Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope" )]
	public string GetTypeIndexDirectory( PlatformInfo targetFramework, BindingContext contextKind )
	{
		using ( var activity = EarlyTrace.AssemblyBinder?.Activity(
			"Getting a type index for {0} in context {1}.",
			targetFramework,
			contextKind ) )
		{
			if ( !targetFramework.HasReferenceAssemblies( this.platformContext ) )
			{
				// If reference assemblies are not installed, we cannot perform a reliable analysis.
				EarlyTrace.AssemblyBinder?.WriteLine(
					"Cannot get the type index for {0} because we don't have reference assemblies for this framework.",
					targetFramework );
				// Callers get null rather than an exception and must handle the case of no index.
				return null;
			}

			string directory = this.GetTypeIndexDirectoryPath( targetFramework, contextKind );

			string successIndicatorPath = Path.Combine( directory, "success" );

			// The marker is created only after every .psmap file is written, so its presence means
			// the index is complete.
			if ( File.Exists( successIndicatorPath ) )
			{
				EarlyTrace.AssemblyBinder?.WriteLine(
					"The type index already exists in directory {0}.",
					directory );

				return directory;
			}

			CoreMessageSource.Instance.Write( MessageLocation.Unknown, SeverityType.Info, "PS0220", "the type index", contextKind.ToString().ToLowerInvariant(), targetFramework );

			// This is the type map. The outer key is the first part of full name, so that types System.* end up in the same list. 
			Dictionary<string, MultiDictionary<string, IAssemblyIdentity>> fullNameMap = new Dictionary<string, MultiDictionary<string, IAssemblyIdentity>>( StringComparer.Ordinal );

			IEnumerable<FrameworkProjectReference> projectReferences;
			// Only the .NET Framework and Roslyn contexts have a reference list; any other context
			// throws.
			switch ( contextKind )
			{					
				case BindingContext.NetFramework:
					projectReferences = targetFramework.GetFullProjectReferences( this.platformContext );
					break;

				case BindingContext.Roslyn:
					projectReferences = targetFramework.GetRoslynReferences( this.platformContext );
					break;

				default:
					throw new NotImplementedException( $"Type index for {contextKind.ToString().ToLowerInvariant()} context is not implemented." );
			}

			// HasReferenceAssemblies passed above, so a null list here breaks an expected
			// invariant rather than being a normal failure.
			if ( projectReferences == null )
			{
				throw new AssertionFailedException(
				$"Reference assemblies are not available for {targetFramework} framework in {contextKind.ToString().ToLowerInvariant()} context." );
			}

			// Iterate through reference image.
			foreach ( FrameworkProjectReference projectReference in projectReferences )
			{
				EarlyTrace.AssemblyBinder?.WriteLine( "Processing {0}.", projectReference );

				List<Tuple<string, string>> types = new List<Tuple<string, string>>();
				var assemblyName =
					AssemblyIdentityReader.ReadAssemblyIdentity( projectReference.ReferencePath, types, null );

				if ( assemblyName == null )
				{
					EarlyTrace.AssemblyBinder?.WriteLine(
						"Cannot read the identity of reference {0}. Skipping it.",
						projectReference );
					continue;
				}

				foreach ( Tuple<string, string> item in types )
				{
					MultiDictionary<string, IAssemblyIdentity> assemblyMap;

					// For example, the pair ("System.Collections", "List`1") goes under the key
					// "system.collections" as "System.Collections.List`1"; a null first part is
					// grouped under "__root__".
					string key = item.Item1?.ToLowerInvariant() ?? "__root__";

					if ( !fullNameMap.TryGetValue( key, out assemblyMap ) )
					{
						assemblyMap = new MultiDictionary<string, IAssemblyIdentity>();
						fullNameMap.Add( key, assemblyMap );
					}

					// The value stored is the reference's own assembly name, not the identity just
					// read, and the multi-valued map keeps a type that several references declare.
					assemblyMap.Add( item.Item1 + "." + item.Item2, projectReference.ReferenceAssemblyName );
				}
			}

			EarlyTrace.AssemblyBinder?.WriteLine( "Writing type map to directory {0}.", directory );

			// The directory must exist before the lock, because the lock is taken on this path.
			Directory.CreateDirectory( directory );

			// Waits without limit; the marker is checked again inside because another process may
			// have finished the index while this one was waiting.
			using ( SettingsSystemLock.Acquire( directory, TimeSpan.MaxValue, CancellationToken.None ) )
			{
				try
				{

					if ( !File.Exists( successIndicatorPath ) )
					{
						foreach ( KeyValuePair<string, MultiDictionary<string, IAssemblyIdentity>> assemblies in fullNameMap )
						{
							string rootId = assemblies.Key;
							List<string> lines = new List<string>();
							HashSet<string> usingAssemblies = new HashSet<string>();
							foreach ( KeyValuePair<string, IAssemblyIdentity> type in assemblies.Value.OrderBy( k => k.Key ) )
							{
								string assemblyRefId = type.Value.Name;

								// A "Let" line is emitted once per assembly name, before the first
								// TypeMap line that uses that name, so later lines can refer to it
								// by name.
								if ( usingAssemblies.Add( assemblyRefId ) )
								{
									string letClause = string.Format(
										CultureInfo.InvariantCulture,
										"Let {0} := {1}",
										assemblyRefId,
										type.Value.GetBindingIdentity() );

									lines.Add( letClause );
								}

								string clause = string.Format(
									CultureInfo.InvariantCulture,
									"TypeMap {0} -> {1}",
									type.Key,
									assemblyRefId );

								lines.Add( clause );
							}

							// The file is named after the lowercased group key, e.g.
							// "system.collections.psmap".
							var path = Path.Combine( directory, rootId + ".psmap" );
							ExecuteWithRetry(
								() =>
								{
									File.WriteAllLines( path, lines.ToArray() );
								} );
						}

						ExecuteWithRetry(
							() =>
							{
								File.Create( successIndicatorPath ).Dispose();
							} );
					}
				}
				catch
				{
					try
					{
						// Deleting the whole directory means a partly written index is never
						// picked up later; a failure to delete is ignored so that the original
						// exception is the one rethrown.
						Directory.Delete( directory, true );
					}
					catch
					{
						// Do nothing.
					}

					throw;
				}
			}

			return directory;
		}
	}

	/// <summary>
	/// Runs the action up to six times: after each of the first five lock exceptions it sleeps 100
	/// ms, and the next failure is rethrown; any other exception is rethrown at once.
	/// </summary>
	private static void ExecuteWithRetry( Action action )
	{
		int retry = 0;

		while (true)
		{
			try
			{
				action();
				break;
			}
			catch ( Exception ex )
			{
				if ( retry < 5 && FileSystemHelper.IsLockException( ex ) )
				{
					Thread.Sleep( TimeSpan.FromMilliseconds( 100 ) );
				}
				else
				{
					throw;
				}
			}

			retry++;
		}
	}
}
