using PostSharp.Settings.Wizard;
using PostSharp.Sdk.CodeModel;

using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.View.Dialogs.Multicast
{
    /// <summary>
    /// Interaction logic for MulticastTypePage.xaml
    /// </summary>
    [NotifyPropertyChanged]
    [ThreadAffine]
    public partial class MulticastTypePage : WizardPage
    {
       
    }
}
