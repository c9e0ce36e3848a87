/*
 * Names a type, by a string given to Type.GetType, for an interface to forward to; repeated
 * attributes act as fallbacks.
 */
using System;

namespace PostSharp.VisualStudio.Services.Packages.NuGet.Bridge
{
  [AttributeUsage( AttributeTargets.Interface, AllowMultiple = true )]
  class TypeMappingAttribute : System.Attribute
  {
    public TypeMappingAttribute( string target )
    {
      this.Target = target;
    }
    public string Target { get; private set; }

  }
}
