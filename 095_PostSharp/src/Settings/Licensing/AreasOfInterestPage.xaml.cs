/*
 * Binds this wizard page to the shared registration process when it is shown, and on Next moves on
 * only if the page's input validates, after telling the process this step is done.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard;

namespace PostSharp.Settings.Licensing
{
    [NotifyPropertyChanged]
    [ThreadAffine]
    internal partial class AreasOfInterestPage : WizardPage
    {
        [Reference]
        private readonly RegisterLicenseProcess process;

        public override void OnActivated()
        {
            this.DataContext = this.process;
        }

        public override void OnNext()
        {
            if ( this.control.Validate() )
            {
                this.process.OnAreasOfInterestPageCompleted();
                base.OnNext();
            }
        }
    }
}
