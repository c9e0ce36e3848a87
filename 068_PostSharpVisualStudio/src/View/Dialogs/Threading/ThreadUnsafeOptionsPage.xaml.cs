/*
 * Wizard page whose XAML bindings resolve against the thread-unsafe action instance, set as
 * DataContext after InitializeComponent builds the controls.
 */
using PostSharp.HQ.Wizard;
using PostSharp.Patterns.Model;
using PostSharp.VisualStudio.Services.QuickAction.Actions.Threading;

namespace PostSharp.VisualStudio.View.Dialogs.Threading
{
    [NotifyPropertyChanged]
    public partial class ThreadUnsafeOptionsPage : WizardPage
    {
      public ThreadUnsafeOptionsPage(IWizardController controller, ThreadUnsafeActionInstance model)
        : base( controller )
      {
        this.InitializeComponent();

        this.DataContext = model;
      }
    }
}
