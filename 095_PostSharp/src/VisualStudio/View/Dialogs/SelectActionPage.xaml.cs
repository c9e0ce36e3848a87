/*
 * Wizard page that lets the user pick one quick action from a list, and enables the Next button
 * only while an item is selected. On Next it hands the selection to the owning
 * SelectActionProcess, which branches the wizard.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using PostSharp.Extensibility;
using PostSharp.Patterns.Aggregation;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard;
using PostSharp.VisualStudio.Services.QuickAction;

namespace PostSharp.VisualStudio.View.Dialogs
{
    /// <summary>
    /// Interaction logic for SelectActionPage.xaml
    /// </summary>
    [ThreadAffine]
    [NotifyPropertyChanged]
    public partial class SelectActionPage :WizardPage
    {
        [Reference] private readonly SelectActionProcess process;

        public override void OnNext()
        {
            var selectedAction = (IQuickActionInstance) this.actionList.SelectedItem;
            // The process stores the selection, raises its change event and branches the wizard
            // into the steps the chosen action needs.
            this.process.BranchToQuickAction(this.Controller, selectedAction);
        }

        private void ActionList_OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(this.actionList.SelectedItem))
            {
                // The button state is queued on the dispatcher at normal priority rather than set
                // inside the change notification itself.
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
                {
                    this.NextButtonEnabled = this.actionList.SelectedItem != null;
                }));
            }
        }
    }
}
