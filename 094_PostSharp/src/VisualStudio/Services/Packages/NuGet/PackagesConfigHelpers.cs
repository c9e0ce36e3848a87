/*
 * Extension helpers that read the packages.config file beside a Visual Studio project and turn its
 * package entries into dependency specifications. ProcessPackageElements drives the flow: it
 * locates the file, loads the package elements under its root, converts each one, and passes the
 * first entry that matches the requested dependency to a callback. A missing file, unreadable XML
 * or a malformed entry is traced and skipped, so callers get the supplied default value instead of
 * an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using EnvDTE;
using PostSharp.Settings;
using PostSharp.Sdk;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.Services.Packages.NuGet
{
    static class PackagesConfigHelpers
    {
        /// <summary>
        /// Returns the callback's result for the first matching element, and later entries are not
        /// examined. If an element's conversion or the callback throws, the error is traced and the
        /// loop moves on to the next element.
        /// </summary>
        internal static TResult ProcessPackageElements<TResult>( this Project project, DependencySpec package, TResult defaultValue, Func<DependencySpec, TResult> processElement)
        {
            try
            {
                foreach ( var packageElement in project.GetPackageElements( package ) )
                {
                    try
                    {
                        var projectPackageSpec = packageElement.ToDependencySpec();
                        if ( package.Matches( projectPackageSpec ) )
                        {
                            TraceUtility.TraceInformation( "ProcessPackageElements: matches {0}", projectPackageSpec);
                            return processElement( projectPackageSpec );
                        }
                        else
                        {
                            TraceUtility.TraceInformation( "ProcessPackageElements: doesn't match {0}", projectPackageSpec);
                        }
                    }
                    catch ( Exception ex )
                    {
                        TraceUtility.TraceError( ex.ToString() );
                    }
                }

                return defaultValue;
            }
            catch ( XmlException ex )
            {
                TraceUtility.TraceError( ex.ToString() );
                return defaultValue;
            }
        }

        internal static string GetPackagesConfigPath( this Project project )
        {
            string projectDirectory;
            try
            {
                projectDirectory = Path.GetDirectoryName( project.FileName );
            }
            catch ( ArgumentException ex )
            {
                // Rewraps the path error as a user-facing exception that quotes the offending
                // project file name.
                throw new UserException( string.Format( "The project file name '{0}' is not of a legal form.", project.FileName ), ex );
            }

            return Path.Combine( projectDirectory, "packages.config" );

        }

        internal static bool HasPackagesConfig( this Project project )
        {
            var path = GetPackagesConfigPath( project );
            return File.Exists( path );
        }


        internal static IEnumerable<XElement> GetPackageElements( this Project project, DependencySpec package )
        {
            var path = GetPackagesConfigPath( project );

            // A project without packages.config simply has no entries, and this is not treated as
            // an error.
            if ( !File.Exists( path ) )
            {
                return Enumerable.Empty<XElement>();
            }

            try
            {
                var document = XDocument.Load( path );
                // Only direct children of the root named package are returned, whatever the root
                // element is called.
                if ( document.Root == null )
                    return Enumerable.Empty<XElement>();
                return document.Root.Elements( "package" );
            }
            catch ( XmlException ex )
            {
                TraceUtility.TraceError( ex.ToString() );
                return Enumerable.Empty<XElement>();
            }
        }


        internal static DependencySpec ToDependencySpec( this XElement packageElement )
        {
            var id = packageElement.AttributeValue( "id" );

            var version = packageElement.AttributeValue( "version" );
            // Both attributes are required; ProcessPackageElements catches and traces the
            // exception thrown here for each element.
            if ( string.IsNullOrWhiteSpace( id ) || string.IsNullOrWhiteSpace( version ) )
            {
                throw new InvalidOperationException( $"Package id or version is not specified by package element {packageElement}" );
            }

            id = id.Trim( );

            // trim any version suffix such as beta1
            version = version.Trim();
            // For example, "4.3.20-rc1" becomes "4.3.20", so the remainder can be parsed as a
            // plain System.Version.
            var suffixIndex = version.IndexOf( '-' );
            if ( suffixIndex >= 0 )
            {
                version = version.Substring( 0, suffixIndex );
            }

            // Version needs two to four dot-separated numbers, so a value such as "5" or "1.x"
            // throws here.
            var packageVersion = new Version( version );

            return new DependencySpec( id, packageVersion );
        }
    }
}
