/*
 * Concrete method declaration that hands kind, names, parameters and declaring type to its base
 * and tags its XML doc key with "M"; accessors and constructors derive from it and share that
 * prefix.
 */
namespace PostSharp.VisualStudio.Model.Code.Declarations
{
    internal class MethodDeclarationInfo : ParametrizedMemberDeclaration
    {
        public MethodDeclarationInfo(DeclarationKind kind, string fullName, string memberName, string interfaceName, string[] parameters, TypeDeclarationInfo declaringType )
            : base(kind, fullName, memberName, interfaceName, parameters, declaringType)
        {
            
        }

        protected override string GetXmlDocKeyPrefix()
        {
            return "M";
        }
    }
}
