/*
 * Lets the user pick a quick action from a list and advance the wizard with it. The Next button is
 * enabled only while an item is selected. Advancing, either through Next or through the list's
 * Navigate event, passes the selected action and the wizard controller to the injected process,
 * which branches to that action.
 */
#pragma warning disable 219, 414, 649, 693
#region Using Directives

using PostSharp.Settings.Wizard;
using PostSharp.VisualStudio.Services.QuickAction;
using System;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Runtime.ConstrainedExecution;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Platform;
using PostSharp.Reflection;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Diagnostics;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Diagnostics.RecordBuilders;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Patterns.Threading.Advices;
using PostSharp.Aspects.Dependencies;
using PostSharp.Extensibility;
using PostSharp.Serialization;
#endregion

namespace PostSharp.VisualStudio.View.Dialogs
{
    [ThreadAffine]
    [NotifyPropertyChanged]
    public partial class SelectActionPage : WizardPage
    {
        #region Fields - Injected

        [Reference]
        private readonly SelectActionProcess process;
        #endregion

        public override async Task OnNextAsync()
        {
            // A null selection casts to null; ActionList_OnPropertyChanged keeps Next disabled in
            // that case.
            IQuickActionInstance quickAction = (IQuickActionInstance)this.actionList.SelectedItem;
            
            // CancellationToken.None means this page cannot cancel the branching once it has
            // started.
            await this.process.BranchToQuickActionAsync(this.Controller, quickAction, CancellationToken.None);
        }

        private void ActionList_OnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only SelectedItem changes update the button; other property notifications are
            // ignored.
            if (e.PropertyName == nameof(ActionList.SelectedItem))
            {
                this.NextButtonEnabled = this.actionList.SelectedItem != null;
            }
        }

        /// <summary>
        /// This is async void because it is an event handler, so exceptions from OnNextAsync are
        /// raised on the handler's synchronization context rather than returned in a task.
        /// </summary>
        private async void ActionList_OnNavigate(object sender, EventArgs e)
        {
            await this.OnNextAsync();
        }

    }
}
