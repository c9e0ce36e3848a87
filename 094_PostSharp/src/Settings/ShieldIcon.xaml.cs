/*
 * Shows the operating system's shield icon in a WPF user control by converting the Windows icon
 * handle into a bitmap for the control's image element.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using PostSharp.Patterns.Threading;
using PostSharp.Patterns.Model;

namespace PostSharp.Settings
{
    [ThreadAffine]
    public partial class ShieldIcon : UserControl
    {
        public ShieldIcon()
        {
            InitializeComponent();

            // Passing an empty rectangle converts the whole icon, and the options keep its native
            // size.
            BitmapSource source = Imaging.CreateBitmapSourceFromHIcon(
                 System.Drawing.SystemIcons.Shield.Handle,
                 Int32Rect.Empty,
                 BitmapSizeOptions.FromEmptyOptions());

            this.image.Source = source;
        }
    }
}
