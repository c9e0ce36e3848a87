/*
 * Supplies progress tasks; the flag tells the provider whether cached data may be accepted.
 */
using System;
using System.Collections.Generic;
using PostSharp.HQ.Wizard.Settings;

namespace PostSharp.HQ.Wizard.Progress
{
    public interface IProgressTaskProvider
    {
        IEnumerable<IProgressTask> GetTasks(bool acceptCache);
    }
}
