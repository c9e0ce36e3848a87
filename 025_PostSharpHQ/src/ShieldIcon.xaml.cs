/*
 * Shows the Windows system shield icon in the control's image element by converting the icon
 * handle into a WPF BitmapSource at construction.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Interop;

namespace PostSharp.HQ
{
    /// <summary>
    /// Interaction logic for ShieldIcon.xaml
    /// </summary>
    public partial class ShieldIcon : UserControl
    {
        public ShieldIcon()
        {
            this.InitializeComponent();

            // Int32Rect.Empty takes the whole icon, and empty size options keep its native size.
            BitmapSource bitmap = Imaging.CreateBitmapSourceFromHIcon( System.Drawing.SystemIcons.Shield.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions() );
            this.image.Source = bitmap;
        }
    }
}
