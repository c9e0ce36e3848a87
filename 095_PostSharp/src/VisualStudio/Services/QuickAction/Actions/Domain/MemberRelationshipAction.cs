/*
 * Declares an abstract, freezable base class over the custom-attribute quick action; it adds no
 * members, so subclasses such as ChildAction inherit all behaviour from the custom-attribute base.
 */
using PostSharp.VisualStudio.Services.QuickAction.Actions.Domain.CodeRefactoring;
using Microsoft.VisualStudio.Shell.Interop;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    using Microsoft.VisualStudio.Text;
    using PostSharp.Patterns.Threading;
    using PostSharp.VisualStudio.Model;
    using PostSharp.VisualStudio.Services.QuickAction.Actions.CodeRefactoring;
    using PostSharp.VisualStudio.Services.QuickAction.Actions.Domain.CodeRefactoring;

    [Freezable]
    abstract class MemberRelationshipAction : CustomAttributeQuickAction
    {
    }
}
