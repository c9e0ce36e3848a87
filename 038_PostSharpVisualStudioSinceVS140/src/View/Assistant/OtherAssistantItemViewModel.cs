using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Assistant;

namespace PostSharp.VisualStudio.View.Assistant
{
    /// <summary>
    /// Adds no members; it only fixes the item type for the generic base.
    /// </summary>
    [Immutable]
    public partial class OtherAssistantItemViewModel : AssistantItemViewModel<OtherAssistantItem>
    {
    }
}
