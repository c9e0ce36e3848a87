/*
 * Thread-affine button base that stretches itself and its content in both directions, so that a
 * tile fills whatever layout cell it is placed in.
 */
using System.Windows;
using System.Windows.Controls;
using PostSharp.Patterns.Threading;

namespace PostSharp.HQ.Controls
{
    [ThreadAffine]
    class TileButton : System.Windows.Controls.Primitives.ButtonBase
    {
        public TileButton()
        {
            this.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            this.VerticalContentAlignment = VerticalAlignment.Stretch;
            this.HorizontalAlignment = HorizontalAlignment.Stretch;
            this.VerticalAlignment = VerticalAlignment.Stretch;
        }
    }
}
