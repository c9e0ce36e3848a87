/*
 * Describes an operator as a method declaration of kind Operator, adding its OperatorSemantic and
 * a conversion type name. It defines no XML-doc prefix of its own, so it keeps the one its method
 * base provides.
 */
namespace PostSharp.VisualStudio.Model.Code
{
  internal class OperatorDeclarationInfo : MethodDeclarationInfo
  {
    public OperatorDeclarationInfo(string fullName, string memberName, string interfaceName, string[] parameters, TypeDeclarationInfo declaringType, OperatorSemantic semantic, string conversionTypeName) : base(
      DeclarationKind.Operator, fullName, memberName, interfaceName, parameters, declaringType)
    {
      Semantic = semantic;
      ConversionTypeName = conversionTypeName;
    }

    public OperatorSemantic Semantic { get; private set; }

    public string ConversionTypeName { get; private set; }
  }
}
