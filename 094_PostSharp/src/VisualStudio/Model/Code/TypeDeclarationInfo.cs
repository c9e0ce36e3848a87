/*
 * Describes a type by namespace and name within an assembly. That assembly is also the type's
 * parent in the declaration tree, and the type uses the standard "T" XML-doc prefix.
 */
using System;
using System.ComponentModel;

namespace PostSharp.VisualStudio.Model.Code
{
  [Description("TypeDeclarationInfo")]
  internal sealed class TypeDeclarationInfo : DeclarationInfo
  {
    private readonly AssemblyDeclarationInfo assembly;
    private static readonly char[] forbiddenCharsInNamespace = new[] {'<','>'};

   public TypeDeclarationInfo(string fullName, string ns, string typeName, AssemblyDeclarationInfo assembly)
      : base(DeclarationKind.Type, fullName)
    {
      // A null namespace skips the check. A '<' or '>' at any position after the first character
      // throws ArgumentOutOfRangeException.
      if (ns != null)
      {
        if (ns.IndexOfAny(forbiddenCharsInNamespace)>0)
          throw new ArgumentOutOfRangeException("ns");
      }

      this.assembly = assembly;
      TypeName = typeName;
      Namespace = ns;
    }

    public string TypeName { get; private set; }

    public string Namespace { get; private set; }

    internal override AssemblyDeclarationInfo Assembly
    {
      get { return assembly; }
    }

    public override DeclarationInfo Parent
    {
      get { return assembly; }
    }

    protected override string GetXmlDocKeyPrefix()
    {
      return "T";
    }
  }
}
