using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Assistant;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    [Freezable]
    internal partial class ReferenceAction : MemberRelationshipAction
    {
    }
}
