/*
 * Lists the processes that are reported as locking, keeps Next disabled while any are still
 * running, and moves the wizard on once none are left. The list is rebuilt on activation, on Next,
 * on the refresh link and on collection changes, and each rebuild updates the label, the Next
 * button and IsPartVisible.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard;

namespace PostSharp.Settings.Vsx
{
    /// <summary>
    /// Interaction logic for CloseAppsPage.xaml
    /// </summary>
    [ThreadAffine]
    [NotifyPropertyChanged]
    internal partial class CloseAppsPage : WizardPage
    {
        [Reference] private readonly WpfVsxProcess process;

        [Dispatched]
        private void OnLockingProcessesChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // The collection has already changed, so the list is only redrawn, without asking the
            // process object to query again.
            RefreshLockingProcesses(false);
        }

        /// <summary>
        /// The refresh method raises this property's change notification itself.
        /// </summary>
        [IgnoreAutoChangeNotification]
        public override bool IsPartVisible => process.LockingProcesses.Count > 0;

        public override void OnActivated()
        {
            if (this.RefreshLockingProcesses(true))
                Controller.GoToNextPage();

            base.OnActivated();
        }

        public override void OnNext()
        {
            if (this.RefreshLockingProcesses(true))
                base.OnNext();
        }

        /// <summary>
        /// A Win32Exception counts as still running, so the process stays listed.
        /// </summary>
        private bool HasProcessExited(Process process)
        {
            try
            {
                return process.HasExited;
            }
            catch (Win32Exception)
            {
                return false;
            }
        }

        private bool RefreshLockingProcesses(bool refresh)
        {
            if (refresh)
                process.RefreshLockingProcesses();

            // The list is rebuilt from scratch each time, so processes that have exited drop out.
            this.lockVsxListBox.Children.Clear();

            foreach (Process process in this.process.LockingProcesses)
            {
                if (!this.HasProcessExited(process))
                {
                    // An InvalidOperationException while reading the title, name or Id skips only
                    // that entry.
                    try
                    {
                        string title = process.MainWindowTitle;
                        // A process with no window title falls back to its name, so title "Editor"
                        // with Id 42 gives "Editor (42)".
                        if (string.IsNullOrWhiteSpace(title))
                            title = process.ProcessName;

                        string processCaption = string.Format("{0} ({1})", title, process.Id);
                        this.lockVsxListBox.Children.Add(new TextBlock(new Bold(new Run(processCaption))));
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
            }

            // With nothing listed, Next is enabled and an active page moves on by itself, while an
            // inactive one only hides its label.
            if (this.lockVsxListBox.Children.Count == 0)
            {
                NextButtonEnabled = true;

                if (IsPartActive)
                    Controller.GoToNextPage();
                else 
                    IsLabelVisible = false;
            }
            else
            {
                IsLabelVisible = true;
                NextButtonEnabled = false;
            }


            OnPropertyChanged("IsPartVisible");
            return false;
        }

        private void RefreshHyperlink_OnClick(object sender, RoutedEventArgs e)
        {
            this.RefreshLockingProcesses(true);
        }
    }
}
