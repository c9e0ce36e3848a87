/*
 * Hosts a WPF feedback settings control in an options page, creating it with a transparent
 * background and asking it to reload its settings whenever the page loads.
 */
using PostSharp.Settings.Ceip;
using System.Windows.Controls;
using System.Windows.Media;
using System.Runtime.InteropServices;
using PostSharp.Patterns.Threading;
namespace PostSharp.VisualStudio.View.Options
{
    [Guid( "7FB3E9AD-D539-46B9-BFA7-EBA70CD60BE6" )]
    [ComVisible( true )]
    [ThreadAffine]
    internal class CeipOptionsPage : WpfBasedOptionsPage
    {
        public const string Name = "Feedback";
        /// <summary>
        /// Throws InvalidCastException if Child is not a CeipOptionsControl.
        /// </summary>
        public CeipOptionsControl TypedChild => (CeipOptionsControl)Child;

        protected override void OnLoaded()
        {
            TypedChild.Reload();
        }

        protected override UserControl CreateWpfControl => new CeipOptionsControl { Background = Brushes.Transparent };
    }
}
