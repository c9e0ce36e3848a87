/*
 * Hosts the designer-built WPF learning content inside a WinForms user control.
 */
using System.Windows.Forms;

namespace PostSharp.VisualStudio.View.ToolWindows.Learn
{
    public partial class LearnControl : UserControl
    {
        public LearnControl()
        {
            InitializeComponent();
        }
    }
}
