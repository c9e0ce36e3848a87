/*
 * Shows the Windows shield icon in this control by converting the icon's handle to a WPF bitmap
 * once the XAML content has loaded.
 */
using System.Drawing;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.Settings
{
    [ThreadAffine]
    public partial class ShieldIcon
    {
        public ShieldIcon()
        {
            this.InitializeComponent();

            // An empty rectangle takes the whole icon.
            BitmapSource bmp = Imaging.CreateBitmapSourceFromHIcon(SystemIcons.Shield.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            this.image.Source = bmp;
        }
    }
}
