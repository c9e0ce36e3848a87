/*
 * Final wizard page: choosing Next closes the wizard through its controller, and fails if the page
 * was never attached to one.
 */
using System;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.Settings.Wizard.Progress
{
    [NotifyPropertyChanged]
    [ThreadAffine]
    public partial class DonePage : WizardPage
    {
        [Reference]
        private ProgressProcess process;

        public override void OnNext()
        {
            if (this.Controller != null)
            {
                this.Controller.Close( true );
            }
            else
            {
                // Without a controller there is no wizard to close, so Next cannot proceed.
                throw new InvalidOperationException( "The wizard part has no controller and cannot handle next step." );
            }
        }
    }
}
