/*
 * Provides the wizard's control background brush, using the system brush under high contrast.
 */
using System.Windows;
using System.Windows.Media;

namespace PostSharp.Settings.Wizard
{
    public static class WizardColors
    {
        /// <summary>
        /// Evaluated once at type initialization, so later high-contrast changes are not reflected.
        /// </summary>
        public static Brush ControlBrush { get; } = SystemParameters.HighContrast ? SystemColors.ControlBrush : new SolidColorBrush(Color.FromRgb(240, 240, 240));
    }
}
