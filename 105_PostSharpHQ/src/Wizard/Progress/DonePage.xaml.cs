/*
 * The final page of the progress wizard: moving past it closes the wizard through its controller,
 * and it throws if no controller is attached.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using PostSharp.HQ.Wizard;
using PostSharp.HQ.Wizard.Controls;
using PostSharp.HQ.Wizard.Progress;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.HQ.Wizard.Progress
{
    /// <summary>
    /// Interaction logic for DonePage.xaml
    /// </summary>
    [NotifyPropertyChanged]
    [ThreadAffine]
    public partial class DonePage : WizardPage
    {
        [Reference]
        private ProgressProcess process;

        public override void OnNext()
        {
            // The controller is read once into a local, so the null check and the Close call use
            // the same value.
            var controller = this.Controller;
            if (controller != null)
            {
                controller.Close(true);
            }
            else
            {
                // Without a controller, the page has no way to end the wizard, so it fails instead
                // of ignoring the request.
                throw new InvalidOperationException("The wizard part has no controller and cannot handle next step.");
            }
        }
    }
}
