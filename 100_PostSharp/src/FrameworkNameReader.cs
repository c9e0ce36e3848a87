/*
 * Reads target-framework data from XML elements: a version from the "Version" attribute, a
 * FrameworkName from "Identifier" plus "Version", and the "Location" of each "Directory" under a
 * "ReferenceAssemblies" child. If the container element is missing, the result is an empty array
 * rather than null.
 */
using System;
using System.Linq;
using System.Runtime.Versioning;
using System.Xml.Linq;

internal static class FrameworkNameReader
{
    public static Version PGetVersion(XElement element)
    {
        return Version.Parse(element.Attribute("Version").Value);

    }
    public static FrameworkName PGetFrameworkName(XElement element)
    {
        return new FrameworkName(
            element.Attribute("Identifier").Value,
            Version.Parse(element.Attribute("Version").Value) );

    }

    public static string[] PGetReferenceAssemblies( XElement element )
    {
        XElement referenceAssemblies = element.Element( "ReferenceAssemblies" );

        if ( referenceAssemblies != null )
        {
            return referenceAssemblies.Elements( "Directory" )
                .Select(d => d.Attribute("Location").Value)
                    .ToArray();
        }
        else
        {
            // Callers get an empty array, never null, so they can enumerate the result directly.
            return new string[0];
        }
    }

    public static string[] PGetMicrosoftSDKDirectories( XElement element )
    {
        XElement microsoftSDK = element.Element( "MicrosoftSDK" );

        if ( microsoftSDK != null )
        {
            // The SDK element uses the same ReferenceAssemblies/Directory layout, so the general
            // reader is reused one level down.
            return PGetReferenceAssemblies( microsoftSDK );
        }
        else
        {
            return new string[0];
        }
    }

}
