/*
 * Exported through MEF as the IAssistanceService. Empty content is ignored; otherwise the
 * assistant tool window is shown floating and its WPF control receives the content.
 */
using System.ComponentModel.Composition;
using System.Windows;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Assistance;

namespace PostSharp.VisualStudio.Package.View.Assistance
{
    [Export(typeof(IAssistanceService))]
    class AssistanceService : IAssistanceService
    {
        public void OpenAssistToolWindow(AssistanceContent assistanceContent)
        {
            if ( !assistanceContent.IsEmpty )
            {
                AssistanceToolWindow learnToolWindow = VsPackage.Instance.ShowFloatingToolWindow<AssistanceToolWindow>();
                // If the package returns no window, the null-conditional skips passing the
                // content.
                learnToolWindow?.Control.WpfControl.SetContent( assistanceContent );
            }
        }
    }
}
