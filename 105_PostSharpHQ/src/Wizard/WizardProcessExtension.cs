/*
 * Adapts a single wizard process into a wizard part by wrapping it in a one-element sequence.
 */
namespace PostSharp.HQ.Wizard
{
    public static class WizardProcessExtension
    {
        public static IWizardPart ToWizardPart( this IWizardProcess process, IWizardController controller )
        {
            return new WizardSequence( controller, new[] { process } );
        }
    }
}
