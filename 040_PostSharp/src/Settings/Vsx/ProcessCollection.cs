/*
 * Keeps a thread-affine collection of Process objects that remove themselves when they exit.
 * InsertItem subscribes to Exited before storing, the dispatched handler removes the sender, and
 * removing, clearing or disposing unsubscribes and disposes the processes.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using PostSharp.Aspects;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.Settings.Vsx
{
    [ThreadAffine]
    internal sealed class ProcessCollection : AdvisableCollection<Process>, IDisposable
    {
        public void Dispose()
        {
            foreach (Process process in this)
                DisposeItem( process );
        }

        protected override void InsertItem( int index, Process item )
        {
            try
            {
                // Exited fires only with EnableRaisingEvents on. A Win32Exception is swallowed and
                // the process is still added, while InvalidOperationException skips it.
                item.EnableRaisingEvents = true;
                item.Exited += this.OnProcessExited;
            }
            catch ( Win32Exception )
            {
            }
            catch ( InvalidOperationException )
            {
                // The process is already exited. Don't add it and ignore the error.
                return;
            }

            base.InsertItem( index, item );
        }

        /// <summary>
        /// Exited can fire on another thread, so the call is routed to respect the collection's
        /// thread affinity.
        /// </summary>
        [Dispatched]
        private void OnProcessExited( object sender, EventArgs e )
        {
            this.Remove( (Process) sender );
        }

        protected override void SetItem( int index, Process item )
        {
            // Replacing is rejected, so stored processes only enter through InsertItem.
            throw new NotSupportedException();
        }

        protected override void RemoveItem( int index )
        {
            // The item is fetched and disposed while it is still at index.
            this.DisposeItem( this.GetItem( index ) );
            base.RemoveItem( index );
        }

        private void DisposeItem( Process process )
        {
            try
            {
                process.Exited -= OnProcessExited;
                process.Dispose();
            }
            catch ( Win32Exception )
            {
            }
        }

        protected override void ClearItems()
        {
            // Disposes every process before the base empties the list.
            this.Dispose();

            base.ClearItems();
        }
    }
}
