using PostSharp.HQ.Wizard;

namespace PostSharp.HQ.Ceip
{
    // The wizard page of the CEIP options process; in no part for this line (123's is a page of the 2.0 main window):
    // written from its caller, CeipOptionsProcess. It holds the options control and saves the choice on Next.
    internal sealed class CeipOptionsPage : WizardPage
    {
        private readonly CeipOptionsControl control = new CeipOptionsControl { AutoSave = false };

        public CeipOptionsPage( IWizardController controller )
            : base( controller )
        {
            this.Content = this.control;
            this.Label = "Customer Experience";
            this.Caption = "Do you want to take part in the Customer Experience Improvement Program?";
        }

        public override void OnNext()
        {
            this.control.Save();
            base.OnNext();
        }
    }
}
