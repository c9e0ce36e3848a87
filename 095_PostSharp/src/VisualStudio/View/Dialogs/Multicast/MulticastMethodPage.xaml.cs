/*
 * Wizard page for choosing which methods a multicast targets. Its nested handler recomputes
 * whether Next is enabled each time it receives a property change from the shared options.
 */
namespace PostSharp.VisualStudio.View.Dialogs.Multicast
{
    using System.ComponentModel;

    using PostSharp.Patterns.Model;
    using PostSharp.Settings.Wizard;
    using PostSharp.VisualStudio.Services.QuickAction;

    [NotifyPropertyChanged]
    public class MulticastMethodPage : WizardPage
    {
        private sealed class MethodVisibilityHandler
        {
            public MulticastMethodPage page;
            public MulticastOptions model;

            /// <summary>
            /// Both fields must be set before this runs. Sender and arguments are ignored, so every
            /// change triggers a full recompute.
            /// </summary>
            internal void OnOptionsPropertyChanged( object s, PropertyChangedEventArgs a )
            {
                // Next needs some visibility plus at least one method kind; all kinds unchecked
                // disables it.
                this.page.NextButtonEnabled = this.model.IncludeAnyMethodVisibility &&
                                              (this.model.IncludeNormalMethod || this.model.IncludeInstanceConstructor || this.model.IncludeStaticConstructor);
            }
        }
    }
}
