/*
 * Wizard page for choosing type visibility for a multicast. Its nested handler sets Next from the
 * shared options whenever it receives a property change.
 */
using System.ComponentModel;
using PostSharp.Patterns.Model;
using PostSharp.Settings.Wizard;
using PostSharp.VisualStudio.Services.QuickAction;

namespace PostSharp.VisualStudio.View.Dialogs.Multicast
{
    [NotifyPropertyChanged]
    public class MulticastTypePage : WizardPage
    {
        private sealed class TypeVisibilityHandler
        {
            public MulticastTypePage page;
            public MulticastOptions model;

            internal void OnOptionsPropertyChanged( object s, PropertyChangedEventArgs a )
            {
                // Sender and arguments are ignored, so any property change, not just visibility,
                // triggers this recompute.
                this.page.NextButtonEnabled = this.model.TypeVisibility.IncludeAny;
            }
        }
    }
}
