/*
 * Code-behind that only loads the control's XAML markup in its constructor and adds no logic of
 * its own.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace PostSharp.HQ
{
    public partial class WaitAnimationControl : UserControl
    {
        public WaitAnimationControl()
        {
            this.InitializeComponent();
        }

        
    }

}
