/*
 * Declares a freezable, empty subclass of the member-relationship quick action.
 */
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    [Freezable]
    class ChildAction : MemberRelationshipAction
    {
    }
}
