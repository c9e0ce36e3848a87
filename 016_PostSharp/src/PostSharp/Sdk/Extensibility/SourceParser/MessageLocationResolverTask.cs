/*
 * Resolves source locations for messages by loading a companion Roslyn-based assembly on first use
 * and handing each request to the IMessageLocationResolver implementation found inside it.
 * GetMessageLocation checks the license requirement, then calls EnsureInitialized, which makes one
 * loading attempt per instance and stores the resulting resolver in a field. The assembly is
 * loaded by strong name from the global assembly cache when this assembly came from there,
 * otherwise as a file from a fixed list of directories, and a candidate with the wrong version is
 * discarded. When nothing loads, every location resolves to null.
 */
#region using

using System;
using System.IO;
using System.Linq;
using System.Reflection;
using PostSharp.Extensibility;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility.Licensing;

#endregion

namespace PostSharp.Sdk.Extensibility.SourceParser
{
    [System.Reflection.Obfuscation( Exclude = true )]
    internal sealed class MessageLocationResolverTask : Task, IMessageLocationResolver
    {
        /// <summary>
        /// Two directory levels above this assembly's folder, then into a Roslyn subfolder; exposed
        /// through RoslynPath and used as the second search directory.
        /// </summary>
        private static readonly string roslynProductionSearchPath =
            Path.Combine( Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "..", "..", "Roslyn" );

        /// <summary>
        /// The expected companion assembly, whose version is copied from this assembly, so a file
        /// from a different build is rejected when loaded from disk; EnsureInitialized scans the
        /// last entry for the resolver type.
        /// </summary>
        private static readonly AssemblyName[] roslynReferences = new AssemblyName[]
        {
            new AssemblyName { Name = "PostSharp.Sdk.Roslyn", Version = typeof(MessageLocationResolverTask).Assembly.GetName().Version },
        };

        internal static string RoslynPath { get { return roslynProductionSearchPath; } }

        /// <summary>
        /// Probed in this order; the first directory holding a file with the expected version wins.
        /// </summary>
        private static readonly string[] roslynSearchPaths = new[]
        {
            // Running in VS
            Path.GetDirectoryName( Assembly.GetExecutingAssembly().Location ),
            // Installed in GAC or in APPBASE, running in production
            roslynProductionSearchPath,
        };

        private static readonly byte[] emptyBytes = new byte[0];

        static MessageLocationResolverTask()
        {
            // Gives the expected name this assembly's public key token, which the by-name load
            // from the global assembly cache needs to match a strong name.
            roslynReferences.Last().SetPublicKeyToken( typeof( MessageLocationResolverTask ).Assembly.GetName().GetPublicKeyToken() );
        }

        /// <summary>
        /// Only ever set to true, in the finally block, so a failed or skipped attempt is not
        /// repeated by this instance.
        /// </summary>
        private bool initialized;

        private void EnsureInitialized()
        {
            if ( !this.initialized )
            {
                try
                {
                    // We're not error-compatible with .NET 3.5 (an exception occurs only when we first call this class).
                    if (null == Type.GetType("System.WeakReference`1", false))
                        return;

                    var currentAssembly = Assembly.GetExecutingAssembly();

                    var references = new Assembly[roslynReferences.Length];

                    for ( int i = 0; i < roslynReferences.Length; i++ )
                    {
                        Assembly reference = null;

                        // A by-name load is tried only when this assembly itself was loaded from
                        // the global assembly cache; missing-file and load failures fall through
                        // silently to the directory search, while any other exception is first
                        // reported as warning PS0209.
                        if ( currentAssembly.GlobalAssemblyCache )
                        {
                            try
                            {
                                reference = AssemblyLoadHelper.LoadAssemblyFromName( AssemblyNameWrapper.GetWrapper( roslynReferences[i] ) );
                            }
                            catch ( FileNotFoundException )
                            {
                                // Do nothing.
                            }
                            catch ( AssemblyLoadException )
                            {
                                // Do nothing.
                            }
                            catch ( Exception e )
                            {
                                CoreMessageSource.Instance.Write( MessageLocation.Unknown, SeverityType.Warning, "PS0209", e, new[] { e.ToString() } );
                            }

                            if ( reference != null )
                            {
                                references[i] = reference;
                                continue;
                            }
                        }

                        // Installed in APPBASE or VS
                        Assembly roslynServices = null;
                        // Each directory is tried in turn; a file whose version differs from the
                        // expected one is discarded and the next directory tried, and a load
                        // exception becomes a PS0209 warning before moving on.
                        foreach ( var path in roslynSearchPaths )
                        {
                            if ( references[i] == null )
                            {
                                AssemblyName referenceName = roslynReferences[i];
                                string fullPath = Path.Combine( path, referenceName.Name + ".dll" );
                                if ( File.Exists( fullPath ) )
                                {
                                    try
                                    {
                                        roslynServices = AssemblyLoadHelper.LoadAssemblyFromFile( fullPath, ReflectionLoadOptions.ForExecution );
                                        if ( roslynServices.GetName().Version != referenceName.Version )
                                            roslynServices = null;
                                        else
                                            break;
                                    }
                                    catch ( Exception e )
                                    {
                                        CoreMessageSource.Instance.Write( MessageLocation.Unknown, SeverityType.Warning, "PS0209", e, new[] { e.ToString() } );
                                    }
                                }
                            }
                        }

                        // If no directory yields a usable file, the loop stops with this slot
                        // still null, which the check after the loop turns into an early return.
                        if ( roslynServices == null )
                            break;
                        
                        references[i] = roslynServices;
                    }

                    var assembly = references.Last();

                    if ( assembly == null )
                        return; // No reference information available.

                    // Locate the message location resolver.
                    try
                    {
                        // The first type implementing IMessageLocationResolver is used; a
                        // ReflectionTypeLoadException while listing types is ignored and leaves no
                        // resolver.
                        Type[] types = assembly.GetTypes();
                        Type roslynInterface = null;
                        foreach ( var type in types )
                        {
                            var interfaces = type.GetInterfaces();
                            foreach ( var interfce in interfaces )
                            {
                                if ( interfce == typeof( IMessageLocationResolver ) )
                                {
                                    roslynInterface = type;
                                    break;
                                }
                            }
                            if ( roslynInterface != null )
                                break;
                        }
                        if ( roslynInterface != null )
                        {
                            // The resolver type needs a public constructor taking a Project and
                            // receives this task's Project; without such a constructor no resolver
                            // is set.
                            var roslynInterfaceCtor = roslynInterface.GetConstructor( new[] { typeof( Project ) } );
                            if ( roslynInterfaceCtor != null )
                                this.roslynLocationResolver =
                                    (IMessageLocationResolver) roslynInterfaceCtor.Invoke( new object[] { this.Project } );
                        }
                    }
                    catch ( ReflectionTypeLoadException )
                    {
                        // Do nothing.
                    }
                    catch ( Exception ex )
                    {
                        CoreMessageSource.Instance.Write( MessageLocation.Unknown, SeverityType.Warning, "PS0209", ex, new[] { ex.ToString() } );
                    }
                }
                finally
                {
                    this.initialized = true;
                }
            }
        }

        private IMessageLocationResolver roslynLocationResolver;

        public MessageLocation GetMessageLocation(object element)
        {
            // The license check comes before initialization, so without the
            // MessageLocationResolution requirement the companion assembly is never loaded and
            // null is returned.
            if ( !LicenseManager.IsSupported( this.Project.Module, SeverityType.None, LicenseRequirement.MessageLocationResolution, false ) )
            {
                return null;
            }

            this.EnsureInitialized();

            // A null resolver means loading or type discovery did not succeed, and callers get
            // null instead of an exception.
            if (this.roslynLocationResolver != null)
            {
                return this.roslynLocationResolver.GetMessageLocation(element);
            }

            return null;
        }
    }

}
