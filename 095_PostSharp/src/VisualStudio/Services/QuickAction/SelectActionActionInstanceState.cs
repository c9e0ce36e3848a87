using PostSharp.Aspects;
using PostSharp.Extensibility;
using System;
using PostSharp.Patterns.Threading;
using PostSharp.Patterns.Model;
using PostSharp.VisualStudio.View.Dialogs;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    [ReaderWriterSynchronized]
    internal class SelectActionActionInstanceState : QuickActionInstanceState
    {
        private QuickActionInstance selectedQuickActionInstance;

        /// <summary>
        /// Gets or sets the quick action instance currently selected.
        /// </summary>
        [Reference]
        public QuickActionInstance SelectedQuickActionInstance
        {
            get
            {
                return this.selectedQuickActionInstance;
            }

            set
            {
                this.selectedQuickActionInstance = value;
            }
        }

        /// <summary>
        /// Method invoked when the value of <see cref="P:PostSharp.VisualStudio.View.Dialogs.SelectActionProcess.SelectedAction" /> has been changed.
        /// </summary>
        /// <param name="sender">Event sender (the <see cref="SelectActionProcess"/>).</param>
        /// <param name="e">Event arguments.</param>
        public void OnSelectedActionChanged(object sender, EventArgs e)
        {
            this.SelectedQuickActionInstance = ((SelectActionProcess) sender).SelectedAction;
        }
    }
}
