/*
 * Decides whether two named types should count as the same type when at least one comes from a
 * Windows Runtime assembly. AreEquivalent runs EquivalentTypeNameExists in both directions, since
 * that helper treats its first argument as the Windows Runtime side. An assembly counts as Windows
 * Runtime when it is named Windows or Windows.* and carries exactly WindowsRuntimeVersion. A match
 * is found either through the redirectedTypes name table or by identical full names.
 */
using System;
using System.Collections.Generic;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;

internal static class WindowsRuntimeTypeEquivalence
{
    public static bool AreEquivalent( INamedType type1, INamedType type2 )
    {
        // The helper is asymmetric, so trying both orders makes the result independent of argument
        // order.
        return EquivalentTypeNameExists( type1, type2 ) || EquivalentTypeNameExists( type2, type1 );
    }

    private static bool EquivalentTypeNameExists( INamedType windowsRuntimeType, INamedType type )
    {
        if ( IsWindowsRuntimeAssembly( windowsRuntimeType.DeclaringAssembly ) )
        {
            // Only types from mscorlib or System.Runtime.InteropServices.WindowsRuntime are looked
            // up in the table; for example, System.TimeSpan there matches
            // Windows.Foundation.TimeSpan.
            if ( type.DeclaringAssembly.IsMscorlib ||
                 string.Equals( type.DeclaringAssembly.Name, "System.Runtime.InteropServices.WindowsRuntime", StringComparison.OrdinalIgnoreCase ) )
            {
                string expectedWindowsRuntimeTypeName;
                if ( redirectedTypes.TryGetValue( type.Name, out expectedWindowsRuntimeTypeName ) )
                {
                    if ( FastStringComparer.Equals( expectedWindowsRuntimeTypeName, windowsRuntimeType.Name ) )
                    {
                        return true;
                    }
                }
            }
        }

        // Two Windows Runtime types with the same name match even when they are declared in
        // different Windows.* assemblies.
        if ( IsWindowsRuntimeAssembly( windowsRuntimeType.DeclaringAssembly ) &&
             IsWindowsRuntimeAssembly( type.DeclaringAssembly ) &&
             string.Equals( windowsRuntimeType.Name, type.Name, StringComparison.Ordinal ) )
        {
            return true;
        }

        // Types from these two assemblies match only when the name starts with "Windows." and
        // equals the other name exactly, with case sensitivity.
        if ( ( string.Equals( windowsRuntimeType.DeclaringAssembly.Name, "System.Runtime.WindowsRuntime",
                            StringComparison.OrdinalIgnoreCase )
             ||
               string.Equals( windowsRuntimeType.DeclaringAssembly.Name, "System.Runtime.WindowsRuntime.UI.Xaml",
                              StringComparison.OrdinalIgnoreCase ) ) &&
               windowsRuntimeType.Name.StartsWith( "Windows.", StringComparison.Ordinal )
               &&
               IsWindowsRuntimeAssembly( type.DeclaringAssembly ) &&
               string.Equals( windowsRuntimeType.Name, type.Name, StringComparison.Ordinal ) )
        {
            return true;
        }


        return false;
    }

    public static bool IsWindowsRuntimeAssembly( this IAssembly assembly )
    {
        // The name test ignores case, so "windows.foundation" also passes.
        if ( !assembly.Name.StartsWith( "Windows.", StringComparison.OrdinalIgnoreCase ) &&
             !string.Equals( assembly.Name, "Windows",
                             StringComparison.OrdinalIgnoreCase ) )
        {
            return false;
        }

        // A null version or any other version rejects the assembly, even when the name fits.
        if ( assembly.Version == null ||
             assembly.Version != WindowsRuntimeVersion )
        {
            return false;
        }

        return true;
    }

    private static readonly Version WindowsRuntimeVersion = new Version( 255, 255, 255, 255 );

    #region Equality type name mappings

    /// <summary>
    /// Keys are non-Windows Runtime type names and values are the expected Windows Runtime names;
    /// the default comparer makes lookup case-sensitive.
    /// </summary>
    private static readonly Dictionary<string, string> redirectedTypes =
        new Dictionary<string, string>
            {
                { "System.DateTimeOffset", "Windows.Foundation.DateTime" },
                { "System.Runtime.InteropServices.WindowsRuntime.EventRegistrationToken", "Windows.Foundation.EventRegistrationToken" },
                { "System.Exception", "Windows.Foundation.HResult" },
                { "System.TimeSpan", "Windows.Foundation.TimeSpan" },
            };

    #endregion
}
