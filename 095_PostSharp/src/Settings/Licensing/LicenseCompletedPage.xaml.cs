using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard;

// Indicates that the registration is complete.

namespace PostSharp.Settings.Licensing
{
    [NotifyPropertyChanged]
    [ThreadAffine]
    internal partial class LicenseCompletedPage
    {
    }
}
