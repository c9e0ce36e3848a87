using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard;

namespace PostSharp.Settings.Licensing
{
    [NotifyPropertyChanged]
    [ThreadAffine]
    internal partial class LicenseWaitPage
    {
    }
}
