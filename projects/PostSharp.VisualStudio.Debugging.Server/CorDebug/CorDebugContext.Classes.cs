/*
 * Maps between the debugger's runtime classes and the metadata reader's types in both directions.
 * GetReflectedType reads a class's module and metadata token, takes the runtime module with the
 * same file name, and reads the type definition at that token. GetCorClassForType walks app
 * domains, then assemblies, then modules, and resolves the type's token in the first module whose
 * file name matches. Both return null when a debugger call fails or nothing matches.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.VisualStudio.CorDebugInterop;
using PostSharp.VisualStudio.Debugging.Common.Reflection;

namespace PostSharp.VisualStudio.Debugging.Server.CorDebug
{
    // What the value wrappers ask of the context (no part holds it): the metadata reader's type of a runtime class (its
    // module found by file name among the runtime instance's modules), and the runtime class of a type (its module found
    // among the modules of the process's application domains).
    internal sealed partial class CorDebugContext
    {
        public IReflectedType GetReflectedType( ICorDebugClass corClass )
        {
            // A nonzero HRESULT from either call ends the lookup with null.
            if ( corClass.GetModule( out var corModule ) != 0 || corClass.GetToken( out var token ) != 0 )
            {
                return null;
            }

            var fileName = Path.GetFileName( GetModuleName( corModule ) );
            // Only the first runtime module with this file name is used.
            var runtimeModule = this.ReflectionProvider.RuntimeInstance.FindModulesByName( fileName ).FirstOrDefault();

            return runtimeModule == null ? null : this.ReflectionProvider.GetModule( runtimeModule ).GetTypeDef( (int) token );
        }

        public CorDebugClass? GetCorClassForType( IReflectedType type )
        {
            if ( type == null || this.Process == null || this.Process.EnumerateAppDomains( out var appDomains ) != 0 )
            {
                return null;
            }

            var appDomain = new ICorDebugAppDomain[1];

            // Each enumerator is advanced one element at a time; the loop ends when Next fails or
            // fetches nothing.
            while ( appDomains.Next( 1, appDomain, out var fetchedAppDomains ) == 0 && fetchedAppDomains == 1 )
            {
                if ( appDomain[0].EnumerateAssemblies( out var assemblies ) != 0 )
                {
                    continue;
                }

                var assembly = new ICorDebugAssembly[1];

                while ( assemblies.Next( 1, assembly, out var fetchedAssemblies ) == 0 && fetchedAssemblies == 1 )
                {
                    if ( assembly[0].EnumerateModules( out var modules ) != 0 )
                    {
                        continue;
                    }

                    var module = new ICorDebugModule[1];

                    while ( modules.Next( 1, module, out var fetchedModules ) == 0 && fetchedModules == 1 )
                    {
                        // File names are compared case-insensitively, and a module only counts if
                        // it also resolves the token.
                        if ( string.Equals( Path.GetFileName( GetModuleName( module[0] ) ), type.DeclaringModule.Name, StringComparison.OrdinalIgnoreCase ) &&
                             module[0].GetClassFromToken( (uint) type.Token, out var corClass ) == 0 )
                        {
                            return new CorDebugClass( this, corClass );
                        }
                    }
                }
            }

            return null;
        }

        private static string GetModuleName( ICorDebugModule module )
        {
            // A call with a zero-size buffer gets the length, which includes the terminating null
            // character.
            module.GetName( 0, out var length, null );
            var name = new char[length];
            module.GetName( length, out length, name );

            // The trailing null is dropped: for "a.dll" the length is 6 and the string takes 5
            // characters; Math.Max keeps a zero length from becoming -1.
            return new string( name, 0, Math.Max( 0, (int) length - 1 ) );
        }
    }
}
