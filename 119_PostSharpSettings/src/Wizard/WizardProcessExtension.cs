/*
 * Turns a wizard process into one wizard part, a new sequence bound to the controller with the
 * process appended.
 */
using System.Threading.Tasks;

namespace PostSharp.Settings.Wizard;

public static class WizardProcessExtension
{
	public static async Task<IWizardPart> ToWizardPartAsync( this IWizardProcess process, IWizardController controller )
	{
		var sequence = new WizardSequence( controller );
		await sequence.AppendProcessesAsync( [process] );
		return sequence;
	}
}
