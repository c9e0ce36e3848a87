using System;
using System.Collections.Generic;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.CodeModel;

/// <summary>
/// Helper methods for matching types between Windows Runtime and .NET.
/// </summary>
internal static class TargetTypeHelper
{
	#region Constants

	private static readonly Version maximumVersion = new Version( 255, 255, 255, 255 );

	private static readonly Dictionary<string, string> osWinRtTypes = new Dictionary<string, string>
        {
            { "System.DateTimeOffset",                                "Windows.Foundation.DateTime" },
            { "System.Runtime.InteropServices.WindowsRuntime.EventRegistrationToken", "Windows.Foundation.EventRegistrationToken" },
            { "System.Exception", "Windows.Foundation.HResult" },
            { "System.TimeSpan", "Windows.Foundation.TimeSpan" }
        };

	#endregion

	/// <summary>
	/// Determines whether two types are WindowsRuntime compatible. 
	/// </summary>
	public static bool AreTypeEquivalent( INamedType type1, INamedType type2 )
	{
		return AreTypeEquivalentHelper( type1, type2 ) || AreTypeEquivalentHelper( type2, type1 );
	}

	private static bool AreTypeEquivalentHelper( INamedType type1, INamedType type2 )
	{
		// Check whether there is special WinRT name mapping.
		string value;
		if ( osWinRtTypes.TryGetValue( type2.Name, out value ) && FastStringComparer.Equals( value, type1.Name ) )
		{
			return true;
		}

		// Check e.g. Xamarin types where not the name changes but the assembly gets moved into the "facade" assembly.
		if ( type1.DeclaringAssembly.IsWindowsRuntimeFacade() &&
				type2.DeclaringAssembly.IsWindowsRuntimeFacade( ) &&
				string.Equals( type1.Name, type2.Name, System.StringComparison.Ordinal ) )
		{
			return true;
		}

		if ( ( string.Equals( type1.DeclaringAssembly.Name, "System.Runtime.WindowsRuntime", System.StringComparison.OrdinalIgnoreCase ) ||
			 string.Equals( type1.DeclaringAssembly.Name, "System.Runtime.WindowsRuntime.UI.Xaml", System.StringComparison.OrdinalIgnoreCase ) ) &&
				type1.Name.StartsWith( "Windows.", System.StringComparison.Ordinal ) &&
				type2.DeclaringAssembly.IsWindowsRuntimeFacade() )
		{
			return true;
		}

		return false;
	}

	/// <summary>
	/// Determines whether a given assembly is the Windows Runtime facade (i.e. Windows, Windows.*).
	/// </summary>
	/// <param name="assembly">The assembly to check.</param>
	/// <returns>True if the <paramref name="assembly"/> is a Windows Runtime facade assembly, false otherwise.</returns>
	public static bool IsWindowsRuntimeFacade( this IAssembly assembly )
	{
		if ( !( assembly.Name.StartsWith( "Windows.", StringComparison.OrdinalIgnoreCase ) ||
				string.Equals( assembly.Name, "Windows", StringComparison.OrdinalIgnoreCase ) ) ) 
        {
			return false;
		}

		// Windows Runtime or Universal Windows Platform apps
		if ( assembly.Version == null || assembly.Version != maximumVersion )
		{
			return false;
		}

		return true;
	}
}
