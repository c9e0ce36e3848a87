/*
 * Extends the assembly location service so that an Assembly can be loaded either from a file path
 * or from an IAssemblyName.
 */
using System.Reflection;
using PostSharp.Reflection;

namespace PostSharp.Platform
{
    [Obfuscation( Exclude = true, ApplyToMembers = true )]
    internal interface IAssemblyFileLoadingService : IAssemblyLocationService
    {
        Assembly LoadAssemblyFromFile( string fileName );

        Assembly LoadAssemblyFromName( IAssemblyName assemblyName );
    }
}
