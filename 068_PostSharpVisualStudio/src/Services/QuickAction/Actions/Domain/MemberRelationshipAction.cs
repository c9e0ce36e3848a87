/*
 * Applies a custom-attribute quick action to a member, either one in the current document or one
 * reached through a reference, which is first resolved to its declaring document; subclasses
 * supply the per-member edit.
 */
using System.Linq;
using PostSharp.Patterns.Model;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    abstract class MemberRelationshipAction : CustomAttributeQuickAction
    {
        protected MemberRelationshipAction(CustomAttributeQuickActionRule rule) : base(rule)
        {
        }

        protected override void ApplyChanges(Document document, CodeElement codeElement)
        {
            if (codeElement is Member member)
            {
                this.ApplyChangesToMember(document, member);
            }
            else if (codeElement is MemberRef memberRef)
            {
                var projectMember = m_projectMemberRepository.GetProjectMemberFromMemberRef(memberRef);
                // An unresolvable reference, or a model without a containing project, ends the
                // action with no change.
                if (projectMember is null)
                    return;

                var compilationModel = m_projectMemberRepository.GetCompilationModelFromContainingProjectMember(projectMember);

                if (compilationModel?.ContainingProject is null)
                    return;

                // Matching by syntax tree file path puts the edit in the declaring file.
                var memberDocument = compilationModel.Documents.First(s => s.Path == projectMember.Syntax.SyntaxTree.FilePath);
                Member targetMember = memberDocument.GetMemberFromMemberRef(memberRef);
                this.ApplyChangesToMember(memberDocument, targetMember);
            }
        }

        /// <summary>
        /// The document may differ from the one passed to ApplyChanges.
        /// </summary>
        protected abstract void ApplyChangesToMember(Document document, Member member);
    }
}
