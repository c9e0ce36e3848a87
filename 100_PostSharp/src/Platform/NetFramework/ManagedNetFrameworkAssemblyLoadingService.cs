using PostSharp.Platform.Neutral;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Binding;
using System.Reflection;

namespace PostSharp.Platform.NetFramework;

/// <summary>
/// Implementation of <see cref="IAssemblyFileLoadingService"/> that uses
/// managed code (normally .NET Framework 4.0 or Mono).
/// </summary>
internal class ManagedNetFrameworkAssemblyLoadingService : AssemblyFileLoadingService
{
    /// <summary>
    /// Loads by path with Assembly.LoadFrom. Later loads of the same path get the assembly already
    /// loaded in that context.
    /// </summary>
    protected override Assembly LoadAssemblyImpl( IAssemblyIdentity assemblyName )
    {
        using ( AssemblyLoadHelper.Activity( "Invoking Assembly.LoadFrom(string) for {0}.", assemblyName.Path ) )
        {
            return Assembly.LoadFrom( assemblyName.Path );
        }
    }
}
