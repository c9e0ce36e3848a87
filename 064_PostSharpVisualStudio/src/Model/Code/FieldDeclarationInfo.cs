/*
 * A field member declaration with no interface name; its documentation key uses prefix "F", as in
 * "F:N.C.count".
 */
namespace PostSharp.VisualStudio.Model.Code
{
    class FieldDeclarationInfo : MemberDeclarationInfo
    {
        public FieldDeclarationInfo(string fullName, string name, TypeDeclarationInfo declaringType) 
            : base(DeclarationKind.Field, fullName, name, null, declaringType )
        {
        }
        

        protected override string GetXmlDocKeyPrefix()
        {
            return "F";
        }
    }
}
