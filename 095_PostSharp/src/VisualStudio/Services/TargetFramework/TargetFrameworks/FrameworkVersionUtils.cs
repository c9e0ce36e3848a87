/*
 * Turns a Visual Studio project's target framework moniker into a LibraryCompatibilitySet, caching
 * parsed results per moniker string. GetTargetFramework reads the TargetFrameworkMoniker property
 * through the DTE automation model and hands the string to ParseMoniker. When the property or its
 * value is missing, it returns null; cast, COM and disposed-object failures are rethrown as
 * TransientCodeModelException. Non-portable monikers become single-element sets, while portable
 * ones are expanded by reading the profile's SupportedFrameworks XML files from the Reference
 * Assemblies folder.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Xml.Linq;
using EnvDTE;
using PostSharp.Patterns.Contracts;
using PostSharp.Settings;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.Services.TargetFramework.TargetFrameworks
{
    internal static partial class FrameworkVersionUtils
    {
        /// <summary>
        /// Shared by all threads and keyed case-insensitively, so "MyFw,Version=v4.5" and
        /// "MYFW,VERSION=V4.5" reuse one entry. Results, including None from a failed portable
        /// lookup, stay cached for the life of the process.
        /// </summary>
        private static readonly ConcurrentDictionary<string, LibraryCompatibilitySet> targetFrameworksCache =
            new ConcurrentDictionary<string, LibraryCompatibilitySet>(StringComparer.OrdinalIgnoreCase);

        public static LibraryCompatibilitySet GetTargetFramework([Required] Project project)
        {
            try
            {
                if (project.Properties != null)
                {
                    Property frameworkVersionProperty = project.Properties.Item("TargetFrameworkMoniker");

                    if (frameworkVersionProperty != null)
                    {
                        // A non-string property value makes this cast throw InvalidCastException,
                        // which the catch below turns into a transient exception.
                        string frameworkMoniker = (string)frameworkVersionProperty.Value;
                        if (!string.IsNullOrEmpty(frameworkMoniker))
                        {
                            return ParseMoniker(frameworkMoniker);
                        }

                        TraceUtility.TraceInformation("TargetFrameworkMoniker value is null or empty");
                    }
                    else
                    {
                        TraceUtility.TraceInformation("TargetFrameworkMoniker property is null");
                    }
                }
                else
                {
                    TraceUtility.TraceInformation("project.Properties is null");
                }

                // Null means the framework could not be read, as distinct from the exceptions
                // below.
                return null;
            }
            catch (InvalidCastException)
            {
                throw new TransientCodeModelException();
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                throw new TransientCodeModelException();
            }
            catch (ObjectDisposedException)
            {
                throw new TransientCodeModelException();
            }
        }

        internal static LibraryCompatibilitySet ParseMoniker(string moniker)
        {
            // The factory may run more than once under concurrent first calls, but only one result
            // is stored.
            return targetFrameworksCache.GetOrAdd(moniker, s =>
            {
                var fm = new FrameworkMoniker(moniker);
                if (fm.Identifier == ".NETPortable")
                {
                    return GetPortableProfileInfo(fm);
                }

                return new LibraryCompatibilitySet(new[] { fm });
            });
        }

        private static LibraryCompatibilitySet GetPortableProfileInfo(FrameworkMoniker moniker)
        {
            // Starts empty and collects one moniker per XML file found.
            LibraryCompatibilitySet version = new LibraryCompatibilitySet(Array.Empty<FrameworkMoniker>());
            string programfilepath86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            // Only the major and minor parts of the version are used, so version 4.5 with profile
            // Profile7 gives ...\.NETPortable\v4.5\Profile\Profile7\SupportedFrameworks under
            // Program Files (x86).
            string path = $"{programfilepath86}\\Reference Assemblies\\Microsoft\\Framework\\.NETPortable\\v{moniker.Version.Major}.{moniker.Version.Minor}\\Profile\\{moniker.Profile}\\SupportedFrameworks";
            if ( !Directory.Exists( path ) )
            {
                TraceUtility.TraceWarning( "Directory not found: {0}", path );
                // Yields None rather than the empty set built above.
                return LibraryCompatibilitySet.None;
            }
            
            var xmlFiles = Directory.GetFiles( path, "*.xml" );
            
            foreach ( var xml in xmlFiles )
            {
                string framework;
                string profile;
                string minimumVersion;
                try
                {
                    // Each file is expected to have a root Framework element carrying Identifier,
                    // Profile and MinimumVersion attributes.
                    var root = XDocument.Load( xml ).Element( "Framework" );
                    framework = root.AttributeValue( "Identifier" );
                    profile = root.AttributeValue( "Profile" );
                    minimumVersion = root.AttributeValue( "MinimumVersion" );
                }
                catch ( Exception e )
                {
                    TraceUtility.TraceError( "Cannot parse file {0}: {1}", xml, e.Message );
                    // A single unreadable file abandons the whole profile, discarding monikers
                    // already added from earlier files.
                    return LibraryCompatibilitySet.None;
                }
                
                // MinimumVersion becomes the moniker's version, so a file listing 4.0.3 adds that
                // framework at version 4.0.3.
                var fm = new FrameworkMoniker( framework, Version.Parse( minimumVersion ), profile );
                version.Add( fm );
            }            
            return version;
        }
    }
}
