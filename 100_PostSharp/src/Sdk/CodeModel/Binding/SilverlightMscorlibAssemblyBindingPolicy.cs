/*
 * Redirects references to mscorlib, system.runtime.dll or netstandard.dll at version 4.0 or higher
 * to version 2.0.5 of the same name; Matches selects the references and ResolveAssembly builds
 * their replacement.
 */
using System;
using PostSharp.Reflection;

namespace PostSharp.Sdk.CodeModel.Binding
{
  /// <summary>
  /// A <see cref="IAssemblyBindingPolicy"/> that resolves mscorlib v4+ to the v2.0.5 of Silverlight.
  /// </summary>
  internal class SilverlightMscorlibAssemblyBindingPolicy : IAssemblyBindingPolicy
  {
    public bool Matches(IAssemblyName assemblyName)
    {
      return
        (assemblyName.Name.Equals("mscorlib", StringComparison.OrdinalIgnoreCase) ||
         assemblyName.Name.Equals("system.runtime.dll", StringComparison.OrdinalIgnoreCase) ||
          assemblyName.Name.Equals("netstandard.dll", StringComparison.OrdinalIgnoreCase)) &&
        assemblyName.Version >= new Version(4, 0, 0, 0);
    }

    public virtual IAssemblyName ResolveAssembly(IAssemblyName oldAssemblyName)
    {
      // Keeps the old name and culture, and sets a fixed version, public key token and MSIL
      // architecture in the managed context.
      return new StandaloneAssemblyName(
        BindingContext.Managed,
        oldAssemblyName.Name,
        new Version(2, 0, 5, 0),
        oldAssemblyName.Culture, 
        new byte[] {0x7c, 0xec, 0x85, 0xd7, 0xbe, 0xa7, 0x79, 0x8e},
        AssemblyProcessorArchitecture.MSIL );
    }

    public string OldName { get { return "mscorlib"; } }
  }
}
