/*
 * Immutable view model for OtherAssistantItem, adding no members to the generic base.
 */
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Assistant;

namespace PostSharp.VisualStudio.Package.View.Assistant
{
    [Immutable]
    public class OtherAssistantItemViewModel : AssistantItemViewModel<OtherAssistantItem>
    {
    }
}
