/*
 * A parametrized member whose kind the caller chooses, shared by methods, constructors, operators
 * and accessors, all with documentation prefix "M".
 */
namespace PostSharp.VisualStudio.Model.Code
{
    class MethodDeclarationInfo : ParametrizedMemberDeclaration
    {

        public MethodDeclarationInfo( DeclarationKind kind, string fullName, string memberName, string interfaceName, string[] parameters, TypeDeclarationInfo declaringType)
            : base(kind, fullName, memberName, interfaceName, parameters, declaringType)
        {
        }

        protected override string GetXmlDocKeyPrefix()
        {
            return "M";
        }
    }
}
