/*
 * Supplies the wizard with a single part, a CeipOptionsPage bound to the given controller.
 */
using PostSharp.HQ.Wizard;

namespace PostSharp.HQ.Ceip
{
    internal class CeipOptionsProcess : IWizardProcess
    {
        public IWizardPart[] GetParts( IWizardController controller )
        {
            return new IWizardPart[] { new CeipOptionsPage( controller ) };
        }
    }
}
