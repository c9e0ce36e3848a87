/*
 * Records the namespace chosen on a wizard page: checking a toggle button enables Next and copies
 * that button's bound string into the shared options.
 */
using PostSharp.Settings.Wizard;
using PostSharp.Sdk.CodeModel;

using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.QuickAction;

namespace PostSharp.VisualStudio.View.Dialogs.Multicast
{
    /// <summary>
    /// Interaction logic for MulticastNamespacePage.xaml
    /// </summary>
    [ThreadAffine]
    [NotifyPropertyChanged]
    public partial class MulticastNamespacePage : WizardPage
    {
        [Reference]
        readonly MulticastOptions options;

        private void ToggleButton_OnChecked( object sender, System.Windows.RoutedEventArgs e )
        {
            this.NextButtonEnabled = true;
            // Each toggle's DataContext must be a string namespace name, or this cast throws.
            this.options.TargetNamespace = (string) ( (System.Windows.Controls.Primitives.ToggleButton) e.Source ).DataContext;
        }
    }
}
