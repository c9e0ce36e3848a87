using System.Windows;
using System.Windows.Controls;
using PostSharp.HQ.Wizard;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.HQ.Wizard.Progress
{
    /// <summary>
    /// Interaction logic for ErrorPage.xaml
    /// </summary>
    [NotifyPropertyChanged]
    [ThreadAffine]
    public partial class ErrorPage : WizardPage
    {
    }
}
