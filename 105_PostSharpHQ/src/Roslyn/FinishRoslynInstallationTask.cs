/*
 * Final step of the Roslyn install: it records in user settings that Roslyn is installed, then
 * completes at once.
 */
using System;
using System.ComponentModel;
using PostSharp.HQ.Wizard;
using PostSharp.HQ.Wizard.Progress;
using PostSharp.Sdk.User;

namespace PostSharp.HQ.Roslyn
{
    class FinishRoslynInstallationTask : IProgressTask, INotifyPropertyChanged
    {
        public bool IsVoid { get { return true; } }
        public string Caption { get { return "Finishing installation"; } }
        public bool IsLongRunning { get { return false; } }

        public System.Threading.Tasks.Task Execute( IProgressTaskObserver observer, System.Threading.CancellationToken cancellationToken )
        {

            // This runs synchronously, and the flag is set only when the task list reaches this
            // step, which GetTasks places after every download and extract task.
            UserSettings.IsRoslynInstalled = true;
            return System.Threading.Tasks.Task.CompletedTask;
        }

        public bool CanCancel { get { return false; } }
        public void Cancel() { throw new NotSupportedException(); }
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
