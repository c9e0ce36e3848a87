/*
 * Passes a requested assembly name to event handlers, which can report the file's location by
 * setting AssemblyLocation. The location stays null until a handler sets it.
 */
using System;
using PostSharp.Sdk.Collections;
using PostSharp.Reflection;

namespace PostSharp.Sdk.CodeModel
{
  public sealed class AssemblyLocateEventArgs : EventArgs
  {
    readonly IAssemblyName assemblyName;
    string assemblyLocation;

    internal AssemblyLocateEventArgs( IAssemblyName name )
    {
      this.assemblyName = name;
    }

    public IAssemblyName AssemblyName
    {
      get { return this.assemblyName; }
    }

    public string AssemblyLocation
    {
      get { return this.assemblyLocation; }
      set { this.assemblyLocation = value; }
    }
  }
}
