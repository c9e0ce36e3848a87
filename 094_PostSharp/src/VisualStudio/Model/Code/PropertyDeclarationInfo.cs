/*
 * Describes a property, which may carry parameters, and gives it the standard "P" XML-doc prefix.
 */
namespace PostSharp.VisualStudio.Model.Code
{
  internal class PropertyDeclarationInfo : ParametrizedMemberDeclaration
  {
    public PropertyDeclarationInfo(string fullName, string memberName, string interfaceName, string[] parameters, 
      TypeDeclarationInfo declaringType)
      : base(
        DeclarationKind.Property, fullName, memberName, interfaceName, parameters, declaringType)
    {

    }

    protected override string GetXmlDocKeyPrefix()
    {
      return "P";
    }
  }
}
