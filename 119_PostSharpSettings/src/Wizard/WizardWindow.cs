/*
 * Shows a wizard in a window, passing it the branding logo and processes, and sets the window icon
 * from that branding.
 */
using System;
using System.Windows;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Abstractions;
using PostSharp.Settings.PostSharpIL.Resources;
using PostSharp.Settings.UI;

namespace PostSharp.Settings.Wizard
{
    [ThreadAffine]
    public partial class WizardWindow : Window
    {
        private readonly BrandingResources branding;

        public WizardWindow(BrandingResources branding, IWizardProcess[] processes)
        {
            // This is assigned before InitializeComponent, which runs OnInitialized, where the
            // icon is read.
            this.branding = branding ?? PostSharpBranding.Instance;

            this.InitializeComponent();

            // The wizard element is created by InitializeComponent, so this call must come after
            // it.
            this.wizard.InitializeAsync(this.branding.Logo, processes);
        }

        [EnsureUIThread]
        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);

            this.Icon = this.branding.Icon;
        }
    }
}
