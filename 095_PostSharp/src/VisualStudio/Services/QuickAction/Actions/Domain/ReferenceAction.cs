using PostSharp.Patterns.Diagnostics.Threading;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Assistant;
using PostSharp.VisualStudio.Utils;
using PostSharp.VisualStudio.Utils.UI;
using PostSharp.VisualStudio.Utils.VisualStudio;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    [Freezable]
    internal class ReferenceAction : MemberRelationshipAction
    {
    }
}
