/*
 * WPF user control whose look is defined in its paired XAML markup.
 */
using System.Windows.Controls;
using PostSharp.Patterns.Threading;

namespace PostSharp.Settings
{
    [ThreadAffine]
    public partial class WaitAnimationControl : UserControl
    {
        public WaitAnimationControl()
        {
            // Builds the XAML-defined content; needed before the control can display anything.
            InitializeComponent();
        }
    }
}
