/*
 * Callback an executing progress task uses to report its current status text.
 */
using System;

namespace PostSharp.HQ.Wizard.Progress
{
    public interface IProgressTaskObserver
    {
        void SetStatusText(string status);
    }
}
