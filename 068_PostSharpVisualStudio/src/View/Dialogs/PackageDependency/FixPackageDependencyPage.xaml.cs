/*
 * Lets the user opt out of package dependency verification on this wizard step, and reports usage
 * metrics when the step is left. The two checkbox handlers keep the shared process flag and the
 * Next button in opposite states. So while verification is disabled, the step can only be left
 * through Cancel, which then reports a second, "Disabled" event.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using JetBrains.Annotations;
using PostSharp.Aspects.Internals;
using PostSharp.Patterns.Model;
using PostSharp.Settings.Ceip;
using PostSharp.Settings.Wizard;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.View.Dialogs.PackageDependency
{
    [NotifyPropertyChanged]
    [ThreadAffine]
    [HasOnInstanceConstructed]
    // ReSharper disable once UnusedMember.Global
    public partial class FixPackageDependencyPage : WizardPage
    {
        [Reference]
        private readonly FixPackageDependencyProcess process;



        private void DependencyVerificationDisabledCheckBox_OnChecked(object sender, RoutedEventArgs e)
        {
            this.process.DepencencyVerificationDisabled = true;
            this.NextButtonEnabled = false;
        }

        private void DependencyVerificationDisabledCheckBox_OnUnchecked(object sender, RoutedEventArgs e)
        {
            this.process.DepencencyVerificationDisabled = false;
            this.NextButtonEnabled = true;
        }

        public override void OnCancel()
        {
            MetricsUtilities.ReportFeatureUsage("FixPackageDependency.Cancelled");

            // Checked after the cancel event is reported, so a cancel with verification disabled
            // records both events.
            if (process.DepencencyVerificationDisabled)
            {
                MetricsUtilities.ReportFeatureUsage("FixPackageDependency.Disabled");
            }

            base.OnCancel();
        }

        public override void OnNext()
        {
            MetricsUtilities.ReportFeatureUsage("FixPackageDependency");
            base.OnNext();
        }
    }
}
