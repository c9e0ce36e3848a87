/*
 * Holds processes and watches each one for exit, dropping it from the collection once it ends.
 * Insertion subscribes to Exited; removal, clearing and Dispose unsubscribe and dispose each
 * process. Replacing an item by index is not supported.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Threading;

namespace PostSharp.Settings.Vsx
{
    internal sealed class ProcessCollection : AdvisableCollection<Process>, IDisposable
    {
        public void Dispose()
        {
            foreach (var item in this)
                this.DisposeItem(item);
        }

        protected override void InsertItem(int index, Process item)
        {
            // A Win32Exception here still lets the process be inserted, but an
            // InvalidOperationException skips insertion entirely.
            try
            {
                item.EnableRaisingEvents = true;
                item.Exited += this.OnProcessExited;
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // Handle process has already exited.
            }catch(InvalidOperationException)
            {
                return;
            }

            base.InsertItem(index, item);
        }

        [Dispatched]
        [OnExitedAdvice]
        private void OnProcessExited(object sender, EventArgs e)
        {
            // Goes through RemoveItem, so the exited process is also unsubscribed and disposed.
            this.Remove((Process) sender);
        }

        protected override void SetItem(int index, Process item)
        {
            throw new NotSupportedException();
        }

        protected override void RemoveItem(int index)
        {
            // The item is fetched and disposed while it is still at this index, before the base
            // removal shifts the list.
            this.DisposeItem(this.GetItem(index));
            base.RemoveItem(index);
        }

        private void DisposeItem(Process process)
        {
            try
            {
                process.Exited -= this.OnProcessExited;
                process.Dispose();
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // Handle process has already exited.
                return;
            }
        }

        protected override void ClearItems()
        {
            // Dispose disposes every process but leaves them in the list, so the base call is
            // still needed to empty it.
            this.Dispose();
            base.ClearItems();
        }
    }

}
