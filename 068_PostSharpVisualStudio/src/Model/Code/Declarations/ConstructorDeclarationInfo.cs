/*
 * Models a constructor as a method declaration with no interface name, plus a flag that tells
 * static constructors apart from instance ones.
 */
namespace PostSharp.VisualStudio.Model.Code.Declarations
{
    internal class ConstructorDeclarationInfo : MethodDeclarationInfo
    {
        public ConstructorDeclarationInfo(string fullName, string memberName, string[] parameters, bool isStatic, TypeDeclarationInfo declaringType )
            : base(DeclarationKind.Constructor, fullName, memberName, null, parameters, declaringType)
        {
            this.IsStatic = isStatic;
        }

        public bool IsStatic { get; private set; }
    }
}
