/*
 * Shows the system shield icon in a WPF user control. It converts the GDI icon handle to a bitmap
 * after InitializeComponent has created the image element.
 */
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PostSharp.Patterns.Threading;

namespace PostSharp.Settings
{
  [ThreadAffine]
  public partial class ShieldIcon : UserControl
  {
    public ShieldIcon()
    {
      this.InitializeComponent();
      // Int32Rect.Empty takes the whole icon.
      BitmapSource bitmapSource = Imaging.CreateBitmapSourceFromHIcon(SystemIcons.Shield.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
      this.image.Source = (ImageSource) bitmapSource;
    }
  }
}
