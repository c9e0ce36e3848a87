/*
 * Supplies the wizard with its pages for one aggregatable-client action. The process holds the
 * action's instance state and, when asked for parts, returns either a single fields page or no
 * pages at all, depending on whether the state lists any members.
 */
using System.Threading.Tasks;
using System.Windows;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard;
using PostSharp.VisualStudio.Services.QuickAction.Actions.Domain;

namespace PostSharp.VisualStudio.View.Dialogs.Model
{
    [ThreadAffine]
    [Aggregatable]
    public class AggregatableClientProcess : IWizardProcess
    {
        public AggregatableClientProcess(AggregatableClientActionInstanceState state)
        {
            this.State = state;
        }

        /// <summary>
        /// Gets the <see cref="AggregatableClientActionInstanceState" />, i.e. the model of the complete process.
        /// </summary>
        [Reference]
        public AggregatableClientActionInstanceState State { get; private set; }

        /// <summary>
        /// Both the controller and this process are handed to the page's constructor.
        /// </summary>
        public virtual Task<IWizardPart[]> GetPartsAsync(IWizardController controller)
        {
            if (this.State.Members.Count > 0)
            {
                return Task.FromResult(new IWizardPart[] { new AggregatableFieldsPage(controller, this) });
            }
            else
            {
                // When State lists no members, an empty array is returned, not null.
                return Task.FromResult(new IWizardPart[0]);
            }
        }
    }
}
