/*
 * Hosts a WPF licensing control in an options page and passes the page's lifecycle on to it:
 * activation goes to the control's own handler, loading reloads its settings, and applying saves
 * them.
 */
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Licensing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Runtime.InteropServices;
namespace PostSharp.VisualStudio.View.Options
{
    [ThreadAffine]
    [Guid( "CE8924E4-75FC-4950-A1DC-8B4943E35BD8" )]
    [ComVisible( true )]
    public class LicensingOptionsPage : WpfBasedOptionsPage
    {
        public const string Name = "License";
        public LicensingControl TypedChild => (LicensingControl)Child;

        /// <summary>
        /// In high-contrast mode the tile brush follows the system window brush instead of fixed
        /// white, so the tiles match the user's theme.
        /// </summary>
        protected override UserControl CreateWpfControl => new IdeLicensingControl {  Background= Brushes.Transparent, TileBrush=SystemParameters.HighContrast? SystemColors.WindowBrush : new SolidColorBrush( Color.FromRgb( 255,255,255 )) };

        protected override void OnActivated()
        {
            TypedChild.OnActivated();
        }

        protected override void OnLoaded()
        {
            TypedChild.ReloadSettings();
        }

        protected override void OnApply()
        {
            TypedChild.SaveSettings();
        }
    }
}
