/*
 * WinForms user control that hosts the Assist WPF control in an ElementHost and exposes that inner
 * control.
 */
using System.Windows.Forms;

namespace PostSharp.VisualStudio.View.ToolWindows.Assist
{
  public partial class AssistControl : UserControl
  {
    public AssistControl()
    {
      this.InitializeComponent();
    }

    public AssistWpfControl WpfControl
    {
      get { return this.WpfControl1; }
    }
  }
}
