/*
 * Declares the parent relationship action as a freezable subclass that adds nothing, so all its
 * behavior comes from MemberRelationshipAction.
 */
using PostSharp.VisualStudio.Services.Analytics;
using PostSharp.VisualStudio.Utils;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    [Freezable]
    internal class ParentAction : MemberRelationshipAction
    {
    }
}
