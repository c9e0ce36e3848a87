using System.Windows.Controls;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard;

namespace PostSharp.VisualStudio.View.Dialogs.Model
{
    /// <summary>
    /// Interaction logic for AggregatableFieldsPage.xaml
    /// </summary>
    [ThreadAffine]
    [NotifyPropertyChanged]
    [Aggregatable]
    public partial class AggregatableFieldsPage : WizardPage
    {
    }
}
