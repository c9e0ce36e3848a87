namespace PostSharp.HQ.Wizard
{
    // 105's window (WizardWindow.g.cs) has only its parameterless constructor; Main opens it on a process, the licence
    // view on a list of them.
    public partial class WizardWindow
    {
        public WizardWindow( params IWizardProcess[] processes )
            : this()
        {
            this.wizard.Initialize( processes );
        }
    }
}
