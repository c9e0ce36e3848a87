/*
 * Resolves message locations by delegating to a resolver built from a Roslyn-based assembly, and
 * returns null when none can be loaded. On the first GetMessageLocation call, EnsureInitialized
 * loads each entry of roslynReferences. It loads by name when the executing assembly is in the
 * GAC, and otherwise by file from the search paths, accepting only the exact version. It then
 * reads MessageLocationResolverAttribute from the last assembly and constructs that type with the
 * Project. Initialization is attempted once, whether it succeeds or not.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using PostSharp.Extensibility;
using PostSharp.Sdk.Utilities;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Binding;
using PostSharp.Sdk.Diagnostics;
using AssemblyNameWrapper = PostSharp.Sdk.CodeModel.AssemblyNameWrapper;
using PostSharp.Hosting;

namespace PostSharp.Sdk.Extensibility.SourceParser
{
    [Obfuscation( Exclude = true )]
    internal sealed class MessageLocationResolverTask : PostSharp.Sdk.Extensibility.Task, IMessageLocationResolver
    {
        /// <summary>
        /// Two directory levels above the executing assembly's folder, then "Roslyn".
        /// </summary>
        private static readonly string roslynProductionSearchPath =
            Path.Combine( Path.GetDirectoryName( Assembly.GetExecutingAssembly().Location ), "..", "..", "Roslyn" );


        /// <summary>
        /// One reference, pinned to this assembly's own version. Its public key token is set in the
        /// static constructor.
        /// </summary>
        private static readonly AssemblyName[] roslynReferences = new[]
                                                                  {
                                                                      new AssemblyName
                                                                      {
                                                                          Name = "PostSharp.Compiler.Roslyn",
                                                                          Version =
                                                                              typeof (MessageLocationResolverTask)
                                                                              .Assembly.GetName().Version
                                                                      }
                                                                  };

        internal static string RoslynPath { get { return roslynProductionSearchPath; } }
        /// <summary>
        /// Searched in order, so a copy beside the executing assembly wins over the production
        /// folder.
        /// </summary>
        private static readonly string[] roslynSearchPaths = new[]
                                                             {
                                                                 // Folder of the executing assembly.
                                                                 Path.GetDirectoryName( Assembly.GetExecutingAssembly().Location ),
                                    
                                                                 // In production, the assembly is in the SDK.
                                                                 roslynProductionSearchPath
                                                             };
       
        /// <summary>
        /// Field initializers have already built roslynReferences, so the token can be copied from
        /// this assembly's name onto the reference.
        /// </summary>
        static MessageLocationResolverTask()
        {
            roslynReferences.Last().SetPublicKeyToken( typeof ( MessageLocationResolverTask ).Assembly.GetName().GetPublicKeyToken() );
        }

        /// <summary>
        /// Set in the finally block, so an early return or a failed load is never retried.
        /// </summary>
        private bool initialized;

        [NonSerialized]
        private IMessageLocationResolver roslynLocationResolver;

        private static readonly byte[] emptyBytes = new byte[0];

        private void EnsureInitialized()
        {
            if ( initialized )
                return;

            try
            {
                // Returning here still marks the task initialized, so every later call returns
                // null.
                if ( ApplicationInfo.FrameworkVersion < new Version( 4, 6 ) )
                {
                    // Roslyn is deployed only on .NET 4.6
                    return;
                }

                Assembly executingAssembly = Assembly.GetExecutingAssembly();
                Assembly[] currentAssemblies = new Assembly[roslynReferences.Length];

                for ( int i = 0; i < roslynReferences.Length; i++ )
                {
                    Assembly assembly = null;

                    // In the GAC, loading by name is tried first. Not-found and load failures are
                    // ignored silently, other errors are reported as warning PS0209, and a
                    // successful load skips the file search.
                    if ( executingAssembly.GlobalAssemblyCache )
                    {
                        try
                        {
                            assembly = AssemblyLoadHelper.LoadAssemblyFromName( AssemblyNameWrapper.GetWrapper( roslynReferences[i] ) ,
                                                                                BindingOptions.Default );
                        }
                        catch ( FileNotFoundException )
                        {
                        }
                        catch ( AssemblyLoadException )
                        {
                        }
                        catch ( Exception ex )
                        {
                            CoreMessageSource.Instance.Write( MessageLocation.Unknown, SeverityType.Warning,
                                                              "PS0209", ex, ex.ToString() );
                        }

                        if ( assembly != null )
                        {
                            currentAssemblies[i] = assembly;
                            continue;
                        }

                    }


                    // Tries each search path's Name + ".dll". A file of another version is
                    // discarded and the next path is tried, as is a file that fails to load, after
                    // a PS0209 warning.
                    Assembly currentAssembly = null;
                    foreach ( string searchPath in roslynSearchPaths )
                    {
                        if ( currentAssemblies[i] != null )
                            break;

                        AssemblyName referenceName = roslynReferences[i];
                        string filePath = Path.Combine( searchPath, referenceName.Name + ".dll" );
                        if ( File.Exists( filePath ) )
                        {
                            try
                            {
                                currentAssembly = AssemblyLoadHelper.LoadAssemblyFromFile( filePath );

                                // Check the version, since the RoslynPath includes all versions
                                if ( currentAssembly.GetName().Version != referenceName.Version )
                                    currentAssembly = null;
                                else
                                    break;
                            }
                            catch ( Exception ex )
                            {
                                CoreMessageSource.Instance.Write( MessageLocation.Unknown, SeverityType.Warning,
                                                                  "PS0209", ex, ex.ToString() );
                            }
                        }

                        
                    }

                    // A reference found nowhere stops the loop, leaving it and all later entries
                    // null.
                    if ( currentAssembly == null )
                        break;

                    currentAssemblies[i] = currentAssembly;
                }

                // Only the last reference provides the resolver type. If it was not loaded, the
                // resolver stays null.
                Assembly assemblyLocationResolver = currentAssemblies.Last();

                if ( assemblyLocationResolver == null )
                    return;

                try
                {
                    Type type = null;
                    // Only attributes declared directly on the assembly are read, and the first
                    // one's Type is used. The type needs a public constructor taking a Project;
                    // without one the resolver silently stays null.
                    object[] attributes =
                        assemblyLocationResolver.GetCustomAttributes( typeof (
                                                                          MessageLocationResolverAttribute ),
                                                                      false );

                    if ( attributes != null && attributes.Length > 0 )
                        type = ( (MessageLocationResolverAttribute) attributes[0] ).Type;

                    if ( type != null )
                    {
                        ConstructorInfo constructorInfo = type.GetConstructor( new[] { typeof ( Project ) } );
                        if ( constructorInfo != null )
                        {
                            this.roslynLocationResolver = (IMessageLocationResolver) constructorInfo.Invoke( new object[] { Project } );
                        }
                    }
                }
                catch ( ReflectionTypeLoadException )
                {
                    return;
                }
                catch ( Exception ex )
                {
                    CoreMessageSource.Instance.Write( MessageLocation.Unknown, SeverityType.Warning, "PS0209", ex,
                                                      ex.ToString() );
                    return;
                }

            }
            finally
            {
                initialized = true;
            }
        }

        /// <summary>
        /// The benchmark span includes the one-time initialization on the first call. The result is
        /// null whenever no resolver was created.
        /// </summary>
        public MessageLocation GetMessageLocation( object message )
        {
            try
            {
                BenchmarkManager.Begin( "MessageLocationResolverTask" );
                this.EnsureInitialized();

                if ( this.roslynLocationResolver != null )
                    return roslynLocationResolver.GetMessageLocation( message );
                return null;
            }
            finally
            {
                BenchmarkManager.End( "MessageLocationResolverTask" );
            }
        }

    }
}
