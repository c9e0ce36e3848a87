using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard;

namespace PostSharp.Settings.Vsx
{
    /// <summary>
    /// Interaction logic for VsxErrorPage.xaml
    /// </summary>
    [ThreadAffine]
    [NotifyPropertyChanged]
    internal partial class VsxErrorPage : WizardPage
    {
    }
}
