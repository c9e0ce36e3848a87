/*
 * First step of the Roslyn install: it makes sure the target folder exists, synchronously, before
 * any file is extracted into it.
 */
using System;
using System.ComponentModel;
using System.IO;
using PostSharp.HQ.Wizard.Progress;

namespace PostSharp.HQ.Roslyn
{
    class PrepareRoslynInstallationTask : IProgressTask, INotifyPropertyChanged
    {
        private readonly string targetPath;

        public PrepareRoslynInstallationTask( string targetPath )
        {
            this.targetPath = targetPath;
        }

        public bool IsVoid { get { return false; } }
        public string Caption { get { return "Preparing installation"; } }
        public bool IsLongRunning { get { return false; } }

        public System.Threading.Tasks.Task Execute( IProgressTaskObserver observer, System.Threading.CancellationToken cancellationToken )
        {

            // Directory.CreateDirectory also creates missing parent folders and does nothing if
            // the folder already exists, so this Exists check only skips a redundant call.
            if ( !Directory.Exists( targetPath ))
                Directory.CreateDirectory(targetPath);
            return System.Threading.Tasks.Task.CompletedTask;
        }

        public bool CanCancel { get { return false; } }
        /// <summary>
        /// Cancellation is not supported, which matches CanCancel returning false.
        /// </summary>
        public void Cancel() { throw new NotSupportedException(); }
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
