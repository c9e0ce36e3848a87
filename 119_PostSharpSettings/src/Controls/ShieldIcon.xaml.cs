/*
 * Displays the system shield icon by converting its native icon handle to a WPF bitmap and
 * assigning it to the image element during construction.
 */
using PostSharp.Patterns.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PostSharp.Settings.Controls
{
    /// <summary>
    /// Interaction logic for ShieldIcon.xaml
    /// </summary>
    [ThreadAffine]
    public partial class ShieldIcon : UserControl
    {
        public ShieldIcon()
        {
            this.InitializeComponent();
            var source = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(System.Drawing.SystemIcons.Shield.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            // InitializeComponent must run first, since it creates the named image element.
            this.image.Source = source;
        }
    }
}
