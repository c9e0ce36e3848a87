using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.Settings.Wizard.Progress
{
#pragma warning disable 1591
    [NotifyPropertyChanged]
    [ThreadAffine]
    public partial class ErrorPage : WizardPage
    {
    }
#pragma warning restore 1591
}
