/*
 * Lists the target frameworks that MSBuild's ToolLocationHelper reports as supported. For each one
 * that has reference assembly directories, it writes an XML element with its identifier, its
 * version, those directories, and any platform SDK and Microsoft SDK locations with their
 * reference folders. The base class turns this document into a hash-named file. The Microsoft SDK
 * data is read from keys under Wow6432Node in HKEY_LOCAL_MACHINE.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Build.Utilities;
using Microsoft.Win32;

namespace PostSharp.MSBuild
{
    /// <summary>
    /// Passes itself as the type argument, so the base class's cached document belongs to this
    /// class alone. The prefix gives file names of the form InstalledFrameworks-&lt;hash&gt;.xml.
    /// </summary>
    internal class InstalledFrameworksFileBuilder : FrameworkFileBuilder<InstalledFrameworksFileBuilder>
    {
        public InstalledFrameworksFileBuilder( IBuildClient buildClient ) : base( buildClient, "InstalledFrameworks" )
        {
        }

        protected override XDocument CreateDocument( CancellationToken cancellationToken )
        {
            // The root element InstalledFrameworks holds one InstalledFramework child per usable
            // framework; the lazy query below is enumerated here, when the constructor consumes
            // it.
            return new XDocument(
                new XElement(
                    "InstalledFrameworks",
                    GetInstalledFrameworks()
                )
            );
        }

        private static IEnumerable<XElement> GetInstalledFrameworks()
        {
            // Distinct drops duplicate name strings before parsing; for example,
            // ".NETFramework,Version=v4.5" parses to identifier .NETFramework and version 4.5.
            // Frameworks without reference assembly directories are filtered out. For the rest, a
            // null or empty SDK location yields a null child, which XElement ignores, so the
            // PlatformSDK or MicrosoftSDK element is simply absent.
            return ToolLocationHelper.GetSupportedTargetFrameworks()
                        .Distinct()
                        .Select( frameworkNameString => new { frameworkNameString, frameworkName = new FrameworkName( frameworkNameString ) } )
                        .Select( a => new { a.frameworkNameString, a.frameworkName, platformSdkLocation = ToolLocationHelper.GetPlatformSDKLocation( a.frameworkName.Identifier, a.frameworkName.Version ) } )
                        .Select( a => new { a.frameworkNameString, a.frameworkName, a.platformSdkLocation, microsoftSdkLocation = GetMicrosoftSdkLocation( a.frameworkName.Identifier, a.frameworkName.Version ) } )
                        .Select( a => new { a.frameworkNameString, a.frameworkName, a.platformSdkLocation, a.microsoftSdkLocation, referenceAssemblyDirectories = ToolLocationHelper.GetPathToReferenceAssemblies( a.frameworkName ) } )
                        .Where( a => a.referenceAssemblyDirectories.Any() )
                        .Select(
                            a =>
                                new XElement(
                                    "InstalledFramework",
                                    new XAttribute( "Identifier", a.frameworkName.Identifier ),
                                    new XAttribute( "Version", a.frameworkName.Version ),
                                    new XElement( "ReferenceAssemblies", a.referenceAssemblyDirectories.Select( path => new XElement( "Directory", new XAttribute( "Location", path ) ) ) ),
                                    string.IsNullOrEmpty( a.platformSdkLocation ) ? null :
                                    new XElement(
                                        "PlatformSDK",
                                        new XAttribute( "Location", a.platformSdkLocation ),
                                        new XElement( "ReferenceAssemblies", ToolLocationHelper.GetSDKReferenceFolders( a.platformSdkLocation ).Select( path => new XElement( "Directory", new XAttribute( "Location", path ) ) ) )

                                    ),
                                    string.IsNullOrEmpty( a.microsoftSdkLocation ) ? null :
                                    new XElement(
                                        "MicrosoftSDK",
                                        new XAttribute( "Location", a.microsoftSdkLocation ),
                                        new XElement( "ReferenceAssemblies", GetPathToMicrosoftSdkReferenceAssemblies( a.frameworkName.Identifier, a.frameworkName.Version ).Select( path => new XElement( "Directory", new XAttribute( "Location", path ) ) ) )
                                    )
                                )
                        );
        }

        /// <summary>
        /// Reads the Install Path value from a key built from the identifier and version; for
        /// Silverlight 5.0 the key ends in Microsoft SDKs\Silverlight\v5.0\Install Path. It returns
        /// null if the key or the value is missing or empty, which drops the MicrosoftSDK element.
        /// </summary>
        private static string GetMicrosoftSdkLocation( string frameworkIdentifier, Version frameworkVersion )
        {
            var key = Registry.LocalMachine.OpenSubKey(
                string.Format(
                    @"SOFTWARE\Wow6432Node\Microsoft\Microsoft SDKs\{0}\v{1}\Install Path",
                    frameworkIdentifier,
                    frameworkVersion
                )
            );

            if ( key != null )
            {
                // The value is read with "as string", so a value of another registry type counts
                // as missing.
                var installPath = key.GetValue( "Install Path" ) as string;
                if ( !string.IsNullOrEmpty( installPath ) )
                {
                    return installPath;
                }
            }

            return null;
        }

        /// <summary>
        /// Yields at most one path, and only for the Silverlight or WindowsPhone identifiers; any
        /// other identifier gives an empty sequence, leaving an empty ReferenceAssemblies element
        /// under MicrosoftSDK.
        /// </summary>
        private static IEnumerable<string> GetPathToMicrosoftSdkReferenceAssemblies( string frameworkIdentifier, Version frameworkVersion )
        {
            // As an iterator, this body runs only when the sequence is enumerated, which happens
            // while the XML element is built.
            if ( frameworkIdentifier == "Silverlight" )
            {
                var key = Registry.LocalMachine.OpenSubKey(
                    string.Format(
                        @"SOFTWARE\Wow6432Node\Microsoft\Microsoft SDKs\Silverlight\v{0}\AssemblyFoldersEx\Silverlight SDK Client Libraries",
                        frameworkVersion
                    )
                );

                if ( key != null )
                {
                    // A null name reads the key's default, unnamed value.
                    var installPath = key.GetValue( null ) as string;
                    if ( !string.IsNullOrEmpty( installPath ) )
                    {
                        yield return installPath;
                    }
                }
            }

            if ( frameworkIdentifier == "WindowsPhone" )
            {
                var key = Registry.LocalMachine.OpenSubKey(
                    string.Format(
                        @"SOFTWARE\Wow6432Node\Microsoft\Microsoft SDKs\WindowsPhone\v{0}\AssemblyFoldersEx\Windows Phone",
                        frameworkVersion
                    )
                );

                if ( key != null )
                {
                    var installPath = key.GetValue( null ) as string;
                    if ( !string.IsNullOrEmpty( installPath ) )
                    {
                        yield return installPath;
                    }
                }
            }
        }
    }
}
