/*
 * Models an accessor, which is a method tied to a parent member. Its counts of avoided lines go
 * through that member instead of straight to the declaring type.
 */
namespace PostSharp.VisualStudio.Model.Code
{
    internal class AccessorDeclarationInfo : MethodDeclarationInfo
    {
        public AccessorDeclarationInfo(string fullName, string methodName, string interfaceName, string[] parameters, MemberDeclarationInfo parentMember, TypeDeclarationInfo declaringType, AccessorSemantic semantic)
            : base(DeclarationKind.Accessor, fullName, methodName, interfaceName, parameters, declaringType)
        {
            this.Semantic = semantic;
            this.ParentMember = parentMember;
        }

        public MemberDeclarationInfo ParentMember { get; private set; }

        public AccessorSemantic Semantic { get; private set; }

        public override void IncrementTotalLinesOfCodeAvoided(int value)
        {
            this.TotalLinesOfCodeAvoided += value;
            // Passing the count to the parent member lets that member's own override carry it on
            // to the type and the assembly, so ParentMember must be non-null.
            this.ParentMember.IncrementTotalLinesOfCodeAvoided(value);
        }
    }
}
