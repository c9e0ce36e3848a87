/*
 * Wizard page that enables the Next button only when the multicast options include at least one
 * method visibility and at least one kind of method. It reacts to option changes after
 * construction and whenever the page's parent changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard;
using PostSharp.VisualStudio.Services.QuickAction;

namespace PostSharp.VisualStudio.View.Dialogs.Multicast
{
    /// <summary>
    /// Page of the <see cref="WizardWindow"/> to select the aspect parameters.
    /// </summary>
    [HasInherited]
    [NotifyPropertyChanged]
    [ThreadAffine]
    public partial class MulticastMethodPage : WizardPage
    {
        public MulticastMethodPage( IWizardController controller, MulticastOptions options ) : base( controller )
        {
            this.options = options;
            this.InitializeComponent();
            // Subscribes during construction, but the handler runs only on a later property
            // change, so this call sets no initial button state.
            this.WizardModeChanged( this, EventArgs.Empty );
        }

        /// <summary>
        /// Marked as a reference rather than a child, so the options are not owned by this page in
        /// the object model.
        /// </summary>
        [Reference]
        private readonly MulticastOptions options;

        [OnParentChanged]
        private void WizardModeChanged(object sender, EventArgs e)
        {
            var model = this.options;
            model.PropertyChanged += (s, a) =>
            {
                // Example: a visibility is included but normal methods and both constructor kinds
                // are cleared, so this is false and Next is disabled.
                this.NextButtonEnabled = model.IncludeAnyMethodVisibility && 
                                        (model.IncludeNormalMethod
                                        || model.IncludeInstanceConstructor
                                        || model.IncludeStaticConstructor);
            };
        }
    }
}
