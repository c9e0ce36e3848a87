namespace PostSharp.HQ.Wizard
{
    // 105's window (WizardWindow.g.cs) has only its parameterless constructor; Main opens it on a process.
    public partial class WizardWindow
    {
        public WizardWindow( params IWizardProcess[] processes )
            : this()
        {
            this.wizard.Initialize( processes );
        }
    }
}
