/*
 * Turns a member into a child of its owner. It clears the member's existing links, strips any
 * [Parent] or [Reference] attribute, adds [Child], and then marks the containing document dirty.
 */
using System;
using System.Linq;
using EnvDTE;
using EnvDTE80;
using PostSharp.Extensibility;
using PostSharp.Patterns.Aggregation;
using PostSharp.VisualStudio.Utils;
using Document = PostSharp.Patterns.Model.Document;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    class ChildAction : MemberRelationshipAction
    {
        public ChildAction(CustomAttributeQuickActionRule rule) : base(rule)
        {
        }

        protected override void ApplyChangesToMember(Document document, Member member)
        {
            document.RemoveLinksFromMember(member);

            // Only the two competing relationship attributes are removed, so [Child] is not left
            // beside [Parent] or [Reference].
            foreach (AttributeData attribute in member.Attributes.Where(a => a.Type.FullName == "PostSharp.Patterns.Model.ParentAttribute" || a.Type.FullName == "PostSharp.Patterns.Model.ReferenceAttribute"))
            {
                member.RemoveAttribute(attribute);
            }

            member.AddAttribute("PostSharp.Patterns.Model.ChildAttribute");

            member.MarkContainingDocumentAsDirty();
        }

        public override string Title => "Annotate as Child";
    }
}
