using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.QuickAction.Actions.Controls;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    [Immutable]
    internal partial class ParentAction : MemberRelationshipAction
    {
    }
}
