namespace PostSharp.HQ.Wizard
{
    // What a wizard part asks of the sequence or window that holds it, written from its callers.
    public interface IWizardController
    {
        void Branch( params IWizardPart[] parts );

        void GoToNextPage();

        void Close( bool success );

        void OnLabelsChanged();
    }
}
