using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace PostSharp.HQ.Wizard.Progress
{
    // 105's process has only its protected constructor and no GetTasks; these are written from its callers (Main runs
    // a progress process after the pages of another one, the licence view and the uninstaller run a list of tasks).
    // A process that starts when loaded has no summary page before its progress page, and ends on the done page.
    public partial class ProgressProcess
    {
        public ProgressProcess( IProgressProcess progressProcess, bool startWhenLoaded )
            : this( progressProcess, true, !startWhenLoaded )
        {
            this.progressProcess = progressProcess;
        }

        public ProgressProcess( IProgressTask[] tasks, bool includeDonePage, bool includeSummaryPage )
            : this( new ProgressTaskCollection( tasks ), includeDonePage, includeSummaryPage )
        {
        }

        public IEnumerable<IProgressTask> GetTasks( bool acceptCache )
        {
            if ( !acceptCache || this.tasks.IsDefault )
            {
                this.tasks = this.taskProvider.GetTasks( acceptCache ).ToImmutableArray();
            }

            return this.tasks;
        }
    }
}
