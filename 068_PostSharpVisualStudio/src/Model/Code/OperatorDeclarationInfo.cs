/*
 * Models an operator as a method of kind Operator, adding its semantic and a conversion type name;
 * it takes its XML doc key prefix from its base class.
 */
namespace PostSharp.VisualStudio.Model.Code
{
    internal class OperatorDeclarationInfo : MethodDeclarationInfo
    {
        public OperatorDeclarationInfo(
            string fullName,
            string memberName,
            string interfaceName,
            string[] parameters,
            TypeDeclarationInfo declaringType,
            OperatorSemantic semantic,
            string conversionTypeName)
            : base(DeclarationKind.Operator, fullName, memberName, interfaceName, parameters, declaringType)
        {
            this.Semantic = semantic;
            this.ConversionTypeName = conversionTypeName;
        }

        public OperatorSemantic Semantic { get; private set; }

        public string ConversionTypeName { get; private set; }
    }
}
