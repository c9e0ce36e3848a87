namespace PostSharp.HQ.Wizard
{
    // A process of the wizard: the parts it starts with, under the controller of its sequence; written from its callers.
    public interface IWizardProcess
    {
        IWizardPart[] GetParts( IWizardController controller );
    }
}
