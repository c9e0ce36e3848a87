/*
 * Models an accessor as a method declaration that also keeps its parent member and its accessor
 * semantic, and passes lines-of-code-avoided counts up to that parent.
 */
namespace PostSharp.VisualStudio.Model.Code.Declarations
{
    internal class AccessorDeclarationInfo : MethodDeclarationInfo
    {
        public AccessorDeclarationInfo(string fullName, string methodName, string interfaceName, string[] parameters, MemberDeclarationInfo parentMember, TypeDeclarationInfo declaringType, AccessorSemantic semantic)
            : base(DeclarationKind.Accessor, fullName, methodName, interfaceName, parameters, declaringType)
        {
            Semantic = semantic;
            ParentMember = parentMember;
        }

        public MemberDeclarationInfo ParentMember { get; private set; }

        public AccessorSemantic Semantic { get; private set; }

        /// <summary>
        /// Adds the value to this accessor's own total and then to the parent's, so crediting an
        /// accessor with 5 lines also raises its parent member by 5; ParentMember must not be null
        /// here.
        /// </summary>
        public override void IncrementTotalLinesOfCodeAvoided(int value)
        {
            this.TotalLinesOfCodeAvoided += value;
            this.ParentMember.IncrementTotalLinesOfCodeAvoided(value);
        }
    }
}
