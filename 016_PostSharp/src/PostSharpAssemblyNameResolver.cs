/*
 * Redirects references to the PostSharp or PostSharp.Laos assembly to a full display name carrying
 * the configured version. The redirect applies only when the public key token matches one fixed
 * value. IsPostSharpAssembly decides the match, and TryGetPostSharpName builds the replacement
 * name.
 */
using System;
using PostSharp.Reflection;
using PostSharp.Sdk.Utilities;

/// <summary>
/// Redirects any load of type PostSharp to a given version.
/// </summary>
internal class PostSharpAssemblyNameResolver : AssemblyNameResolverBase
{
    private readonly Version targetVersion;

    public PostSharpAssemblyNameResolver(Version targetVersion)
    {
        this.targetVersion = targetVersion;
    }

    public bool IsPostSharpAssembly(IAssemblyName assemblyName)
    {
        return (assemblyName.Name == "PostSharp" || assemblyName.Name == "PostSharp.Laos")
            && HexHelper.FormatBytes( assemblyName.GetPublicKeyToken(), "null" ) == "b13fd38b8f9c99d7";
    }

    public bool TryGetPostSharpName(IAssemblyName name, string path, out string newPath, out bool normalMatch)
    {
        if ( !this.IsPostSharpAssembly( name ) )
        {
            newPath = null;
            normalMatch = false;
            return false;
        }

        newPath = string.Format( "{0}, Version={1}, Culture=neutral, PublicKeyToken=b13fd38b8f9c99d7", name.Name, this.targetVersion );
        normalMatch = true;
        return true;
    }
}
