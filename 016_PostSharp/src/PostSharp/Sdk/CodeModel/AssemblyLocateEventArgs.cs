using System;
using PostSharp.Reflection;

namespace PostSharp.Sdk.CodeModel
{
  /// <summary>
  /// Represents the event argument in the <see cref="ModuleReader.AssemblyLocate"/> event.
  /// </summary>
  public sealed class AssemblyLocateEventArgs : EventArgs
  {
    readonly IAssemblyName name;
    string location;

    internal AssemblyLocateEventArgs( IAssemblyName name )
    {
      this.name = name;
    }

    /// <summary>
    /// Gets the name of the assembly expected to be loaded.
    /// </summary>
    public IAssemblyName AssemblyName
    {
      get
      {
        return this.name;
      }
    }

    /// <summary>
    /// Gets or sets the <em>physical address</em> (path) of the assembly about to be loaded.
    /// </summary>
    public string AssemblyLocation
    {
      get
      {
        return this.location;
      }
      set
      {
        this.location = value;
      }
    }
  }
}
