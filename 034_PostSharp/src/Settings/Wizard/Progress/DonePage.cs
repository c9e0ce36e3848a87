/*
 * Final wizard page. Its next action asks the wizard controller to close, passing true, and fails
 * with an exception when the page has no controller.
 */
using System.Threading.Tasks;
using System.Windows.Controls;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.Settings.Wizard.Progress
{
    /// <summary>
    /// Interaction logic for DonePage.xaml
    /// </summary>
    [NotifyPropertyChanged]
    [ThreadAffine]
    public partial class DonePage : WizardPage
    {
        private TextBlock messageTextBlock;

        public override async Task OnNextAsync()
        {
            var controller = this.Controller;

            if (controller != null)
            {
                // Awaiting the close means the next step completes only after the controller has
                // finished closing.
                await controller.CloseAsync(true);
            }
            else
            {
                throw new System.InvalidOperationException("The wizard part has no controller and cannot handle next step.");
            }
        }
    }
}
