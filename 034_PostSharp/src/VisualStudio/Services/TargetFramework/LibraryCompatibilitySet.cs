/*
 * A set of framework monikers naming the target frameworks that one build of a library supports,
 * with shared static presets for each library and platform. Callers pick a preset, ask
 * IsCompatibleWith about a project's target framework, and can use ToString to show the set as
 * text. Each preset except None holds exactly one moniker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.TargetFramework
{

	[Immutable]
	public sealed class LibraryCompatibilitySet : HashSet<FrameworkMoniker>
	{
		/// <summary>
		/// The empty set: IsCompatibleWith on it always returns false, and ToString returns an
		/// empty string.
		/// </summary>
		public static readonly LibraryCompatibilitySet None = new LibraryCompatibilitySet( Array.Empty<FrameworkMoniker>() );


		/// <summary>
		///     Gets the set of target frameworks of the Core package.
		/// </summary>
		public static readonly LibraryCompatibilitySet CoreLibraryNetFramework = new LibraryCompatibilitySet( new[] { FrameworkMoniker.NetFramework35 } );

		public static readonly LibraryCompatibilitySet CoreLibraryNetCoreApp = new LibraryCompatibilitySet( new[] { FrameworkMoniker.NetCoreApp10 } );

		public static readonly LibraryCompatibilitySet CoreLibraryNetStandard = new LibraryCompatibilitySet( new[] { FrameworkMoniker.NetStandard13 } );

		public static readonly LibraryCompatibilitySet ModelLibraryNetFramework = new LibraryCompatibilitySet( new[] { FrameworkMoniker.NetFramework40 } );

		public static readonly LibraryCompatibilitySet ModelLibraryNetCoreApp = new LibraryCompatibilitySet( new[] { FrameworkMoniker.NetCoreApp10 } );

		public static readonly LibraryCompatibilitySet ModelLibraryNetStandard = new LibraryCompatibilitySet( new[] { FrameworkMoniker.NetStandard13 } );

		public static readonly LibraryCompatibilitySet CachingLibraryNetFramework = new LibraryCompatibilitySet( new[] { FrameworkMoniker.NetFramework46 } );

		public static readonly LibraryCompatibilitySet CachingLibraryNetCoreApp20 = new LibraryCompatibilitySet( new[] { FrameworkMoniker.NetCoreApp20 } );

		public static readonly LibraryCompatibilitySet CachingLibraryNetStandard20 = new LibraryCompatibilitySet( new[] { FrameworkMoniker.NetStandard20 } );

		public static readonly LibraryCompatibilitySet DiagnosticsLibraryNetFramework = new LibraryCompatibilitySet( new[] { FrameworkMoniker.NetFramework40 } );

		public static readonly LibraryCompatibilitySet DiagnosticsLibraryNetCoreApp = new LibraryCompatibilitySet( new[] { FrameworkMoniker.NetCoreApp10 } );

		public static readonly LibraryCompatibilitySet DiagnosticsLibraryNetStandard = new LibraryCompatibilitySet( new[] { FrameworkMoniker.NetStandard13 } );

		public static readonly LibraryCompatibilitySet ThreadingLibraryNetFramework45 = new LibraryCompatibilitySet( new[] { FrameworkMoniker.NetFramework45 } );

		public static readonly LibraryCompatibilitySet ThreadingLibraryNetFramework40 = new LibraryCompatibilitySet( new[] { FrameworkMoniker.NetFramework40 } );

		public static readonly LibraryCompatibilitySet ThreadingLibraryNetCoreApp = new LibraryCompatibilitySet( new[] { FrameworkMoniker.NetCoreApp10 } );

		public static readonly LibraryCompatibilitySet ThreadingLibraryNetStandard = new LibraryCompatibilitySet( new[] { FrameworkMoniker.NetStandard13 } );

		/// <summary>
		/// Only code in this assembly can build new sets. The HashSet base drops duplicate
		/// monikers, so passing the same moniker twice leaves one entry.
		/// </summary>
		internal LibraryCompatibilitySet( IEnumerable<FrameworkMoniker> compatibleFrameworks ) : base( compatibleFrameworks )
		{
		}

		/// <summary>
		/// Returns true as soon as one member's own IsCompatibleWith accepts the target. The target
		/// is passed as the argument, so the member decides what compatibility means. An empty set
		/// gives false.
		/// </summary>
		public bool IsCompatibleWith( FrameworkMoniker targetPlatform )
		{
			return this.Any( supportedPlatform =>
				supportedPlatform.IsCompatibleWith( targetPlatform ) );
		}

		/// <summary>
		/// Joins the monikers with ", ", for example "A, B" for two members. The order follows
		/// HashSet enumeration, not insertion.
		/// </summary>
		public override string ToString()
		{
			return string.Join( ", ", this.Select( x => x.ToString() ) );
		}
	}
}
