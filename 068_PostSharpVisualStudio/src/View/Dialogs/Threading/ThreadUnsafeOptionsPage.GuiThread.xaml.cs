/*
 * Wizard page for the thread-unsafe action that passes the controller to the base wizard page and
 * loads its XAML-defined content, holding no state of its own.
 */
using System.Windows;
using System.Windows.Controls;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.QuickAction.Actions.Threading;

namespace PostSharp.VisualStudio.View.Dialogs.Threading
{
  /// <summary>
  /// Interaction logic for ThreadUnsafeOptionsPage.xaml
  /// </summary>
  [GuiThread]
  public partial class ThreadUnsafeOptionsPage : HQ.Wizard.WizardPage
  {
    public ThreadUnsafeOptionsPage( HQ.Wizard.IWizardController controller, ThreadUnsafeActionInstance model ) : base( controller )
    {
      InitializeComponent();
    }
  }
}
