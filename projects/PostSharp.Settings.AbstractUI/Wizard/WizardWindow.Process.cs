namespace PostSharp.Settings.Wizard
{
    public partial class WizardWindow
    {
        /// <summary>
        /// A wizard window of the product's branding for one process: the form in which the settings window program
        /// (122) opens its wizards.
        /// </summary>
        public WizardWindow( IWizardProcess process )
            : this( null, new[] { process } )
        {
        }
    }
}
