/*
 * WPF user control whose constructor only loads its XAML-defined content; the PostSharp
 * ThreadAffine attribute ties each instance to the thread that created it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using PostSharp.Patterns.Threading;

namespace PostSharp.HQ
{
    /// <summary>
    /// Interaction logic for WaitAnimationControl.xaml
    /// </summary>
    [ThreadAffine]
    public partial class WaitAnimationControl : UserControl
    {
        public WaitAnimationControl()
        {
            // Builds the elements declared in the XAML markup; without this call the control
            // renders nothing.
            this.InitializeComponent();
        }
    }
}
