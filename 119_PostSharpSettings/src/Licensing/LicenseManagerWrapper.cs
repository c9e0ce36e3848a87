/*
 * Exposes a license registration manager as a dependency property so XAML can bind to it.
 */
using System.Windows;
using PostSharp.Patterns.Xaml;
using PostSharp.Settings.Abstractions;

namespace PostSharp.Settings.Licensing
{
    public sealed class LicenseManagerWrapper : DependencyObject
    {
        [DependencyProperty]
        public ILicenseRegistrationManager LicenseManager { get; set; }
    }
}
