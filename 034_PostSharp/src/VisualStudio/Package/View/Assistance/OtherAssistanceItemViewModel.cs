/*
 * Typed view model for an OtherAssistanceItem that adds nothing beyond the stored item and its Id.
 */
using PostSharp.VisualStudio.Services.Assistance;

namespace PostSharp.VisualStudio.Package.View.Assistance
{
    public class OtherAssistanceItemViewModel : AssistanceItemViewModel<OtherAssistanceItem>
    {
        public OtherAssistanceItemViewModel(OtherAssistanceItem item) : base(item)
        {

        }
    }
}
