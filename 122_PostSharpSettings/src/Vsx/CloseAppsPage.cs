/*
 * Lists the processes in the process object's LockingProcesses collection, each with an "end task"
 * link, and keeps the wizard's Next button disabled until none remain. Activation and Next trigger
 * a hard refresh that re-queries the process object first, while collection-change notifications
 * only rebuild the display. When the rebuilt list is empty, the page either advances by itself (if
 * active) or hides its label. It then raises the change notification for IsPartVisible.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace PostSharp.Settings.Vsx
{
    internal partial class CloseAppsPage : WizardPage
    {
        /// <summary>
        /// Source of the locking-process list; this page only reads it and asks it to refresh.
        /// </summary>
        [Reference]
        private readonly WpfVsxProcess process;

        private void OnLockingProcessesChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Soft refresh: the collection already changed, so only the display is rebuilt.
            this.RefreshLockingProcesses(false);
        }

        /// <summary>
        /// Excluded from automatic change tracking, so RefreshLockingProcesses raises this
        /// notification itself at its end.
        /// </summary>
        [IgnoreAutoChangeNotification]
        public override bool IsPartVisible => this.process.LockingProcesses.Count > 0;

        public override async Task OnActivatedAsync()
        {
            this.RefreshLockingProcesses(true);
            await base.OnActivatedAsync();
        }

        public override Task OnNextAsync()
        {
            this.RefreshLockingProcesses(true);
            return Task.CompletedTask;
        }

        private bool HasProcessExited(Process process)
        {
            try
            {
                return process.HasExited;
            }
            catch (Win32Exception)
            {
                // A process whose exit state cannot be queried is treated as still running, so it
                // stays listed.
                return false;
            }
        }

        private void RefreshLockingProcesses(bool hardRefresh)
        {
            if (hardRefresh)
            {
                this.process.RefreshLockingProcesses();
            }

            this.lockVsxListBox.Children.Clear();

            foreach (var lockingProcess in this.process.LockingProcesses)
            {
                if (HasProcessExited(lockingProcess))
                {
                    continue;
                }

                // Process properties throw InvalidOperationException if the process exits between
                // the check and these reads; that entry is then left out.
                try
                {
                    // A process with window title "Editor" and id 1234 shows as "Editor (1234)";
                    // without a title, the process name is used.
                    string processName = lockingProcess.MainWindowTitle;

                    if (string.IsNullOrWhiteSpace(processName))
                    {
                        processName = lockingProcess.ProcessName;
                    }

                    var boldHeader = string.Format("{0} ({1})", processName, lockingProcess.Id);

                    var endTask = new Hyperlink(new Run("end task"));

                    endTask.Click += (sender, args) =>
                                     {
                                         try
                                         {
                                             // Kill failures are ignored.
                                             lockingProcess.Kill();
                                         }
                                         catch (Exception)
                                         {
                                         }
                                     };

                    this.lockVsxListBox.Children.Add(
                        new TextBlock()
                        {
                            Inlines =
                            {
                                new Bold(new Run(boldHeader)),
                                new Run(" ("),
                                endTask,
                                new Run(")"),
                            }
                        });
                }
                catch (InvalidOperationException)
                {
                }
            }

            if (this.lockVsxListBox.Children.Count == 0)
            {
                // An empty display can still leave live processes reported by
                // GetLockingProcessesImpl; a hard refresh then runs and this call returns early.
                if (this.process.GetLockingProcessesImpl().Any(process => !this.HasProcessExited(process)))
                {
                    this.RefreshLockingProcesses(true);
                    return;
                }

                this.NextButtonEnabled = true;

                // When this page is current, the wizard moves on by itself since nothing is left
                // to close.
                if (!this.IsPartActive)
                {
                    this.IsLabelVisible = false;
                }
                else
                {
                    this.Controller.GoToNextPageAsync();
                }
            }
            else
            {
                this.IsLabelVisible = true;
                this.NextButtonEnabled = false;
            }

            this.OnPropertyChanged(nameof(IsPartVisible));
        }
        
        private void OnCloseAllClicked(object sender, RoutedEventArgs e)
        {
            // ToList takes a snapshot, so changes to the collection while killing don't break the
            // loop.
            foreach (var lockingProcess in this.process.LockingProcesses.ToList())
            {
                try
                {
                    lockingProcess.Kill();
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
