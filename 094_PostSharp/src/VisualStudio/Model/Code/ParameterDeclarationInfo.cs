/*
 * Describes a method parameter. Its parent, its assembly and its XML-doc key all come from its
 * declaring method.
 */
using System;

namespace PostSharp.VisualStudio.Model.Code
{
  internal class ParameterDeclarationInfo : DeclarationInfo
  {
    public ParameterDeclarationInfo(string fullName, string parameterName, MethodDeclarationInfo declaringMethod ) 
      : base( DeclarationKind.Parameter, fullName )
    {
      ParameterName = parameterName;
      ParentMethod = declaringMethod;
    }

    public string ParameterName { get; private set; }

    public MethodDeclarationInfo ParentMethod { get; private set; }

    public override DeclarationInfo Parent
    {
      get { return this.ParentMethod; }
    }

    /// <summary>
    /// Throws NotSupportedException. GetXmlDocKey is overridden, so parameters never need a prefix.
    /// </summary>
    protected override string GetXmlDocKeyPrefix()
    {
      throw new NotSupportedException();
    }

    /// <summary>
    /// A parameter has no documentation ID of its own and shares its method's key.
    /// </summary>
    public override string GetXmlDocKey()
    {
      return this.ParentMethod.GetXmlDocKey();
    }

    internal override AssemblyDeclarationInfo Assembly
    {
      get { return this.ParentMethod.Assembly; }
    }
  }
}
