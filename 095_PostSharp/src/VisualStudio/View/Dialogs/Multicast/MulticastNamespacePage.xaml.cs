/*
 * Wizard page where the user picks a target namespace for a multicast. Checking a toggle button
 * stores that button's bound namespace in the shared options and enables Next.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using PostSharp.Patterns.Model;
using PostSharp.Settings.Wizard;
using PostSharp.VisualStudio.Services.QuickAction;

namespace PostSharp.VisualStudio.View.Dialogs.Multicast
{
    [NotifyPropertyChanged]
    public class MulticastNamespacePage : WizardPage
    {
        [Reference]
        private readonly MulticastOptions options;

        private void ToggleButton_OnChecked( object sender, RoutedEventArgs e )
        {
            this.NextButtonEnabled = true;
            // The cast throws unless the button's DataContext is a string.
            this.options.TargetNamespace = (string) ((ToggleButton) e.Source).DataContext;
        }
    }
}
