/*
 * Code-behind for the exception view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace PostSharp.Frigate.Viewer.Activities
{
    public partial class ExceptionView : UserControl
    {
        public ExceptionView()
        {
            this.InitializeComponent();
        }
    }
}
