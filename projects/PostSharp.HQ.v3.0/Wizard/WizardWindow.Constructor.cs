namespace PostSharp.HQ.Wizard
{
    // 105's window (WizardWindow.g.cs) has only its parameterless constructor; Main opens it on a process.
    public partial class WizardWindow
    {
        public WizardWindow( IWizardProcess process )
            : this()
        {
            this.wizard.Initialize( new[] { process } );
        }
    }
}
