/*
 * Project extensions: one checks for a metadata reference whose display ends with the given DLL
 * name, ignoring case; the other reads a target framework from the project name.
 */
using Microsoft.CodeAnalysis;
using System;
using System.Linq;

namespace PostSharp.VisualStudio.Services.Language;

internal static class ProjectExtensions
{
    public static bool IsPostSharpInstalled( this Project project )
        => project.MetadataReferences.Any( r => r.Display.EndsWith( "PostSharp.dll", StringComparison.OrdinalIgnoreCase ) );

    public static string GetTargetFramework( this Project project )
    {
        if ( project.Name.EndsWith( ")" ) )
        {
            var parenPos = project.Name.LastIndexOf( '(' );
            if ( parenPos > 0 )
            {
                // Takes the text between the last '(' and the final ')': "Lib(net6.0)" gives
                // parenPos 3 and Substring(4, 6), which is "net6.0".
                return project.Name.Substring( parenPos + 1, project.Name.Length - parenPos - 2 );
            }
        }

        return null;
    }
}
