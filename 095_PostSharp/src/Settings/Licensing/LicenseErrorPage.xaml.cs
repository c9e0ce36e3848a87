using PostSharp.Extensibility.Licensing;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard;

// Indicates that the license could not be activated.

namespace PostSharp.Settings.Licensing
{
    /// <summary>
    /// Interaction logic for LicenseErrorPage.xaml
    /// </summary>
    [NotifyPropertyChanged]
    [ThreadAffine]
    internal partial class LicenseErrorPage
    {
    }
}
