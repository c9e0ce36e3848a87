using System;
using System.Runtime.Versioning;

internal static class FrameworkMonikerExtensions
{
    /// <summary>
    /// Decomposes a framework moniker to a new <see cref="FrameworkName"/> instance.
    /// </summary>
    /// <returns>A new <see cref="FrameworkName"/> instance, or <b>null</b> if the
    /// version number is missing.</returns>
    public static FrameworkName ParseFrameworkMoniker( string frameworkMoniker )
    {
        if ( frameworkMoniker == null )
        {
            throw new ArgumentNullException( "frameworkMoniker" );
        }

        string[] components = frameworkMoniker.Split( ',' );

        // If there is not exactly one comma or if the second component does not start with V, we abort.
        if ( components.Length != 2 || !components[1].StartsWith( "v" ) )
        {
            return null;
        }
        else
        {
            return new FrameworkName( components[0], Version.Parse( components[1].Substring( "v".Length ) ) );
        }
    }

    public static string ToMonikerString( this FrameworkName frameworkName )
    {
        return string.Format( "{0},v{1}", frameworkName.Identifier, frameworkName.Version );
    }
}
