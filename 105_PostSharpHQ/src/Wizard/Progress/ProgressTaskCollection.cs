/*
 * Presents a fixed list of progress tasks as a read-only collection that also serves as its own
 * task provider.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace PostSharp.HQ.Wizard.Progress
{
    public class ProgressTaskCollection : ReadOnlyCollection<IProgressTask>, IProgressTaskProvider
    {
        public ProgressTaskCollection( IList<IProgressTask> list ) : base( list )
        {
        }

        public ProgressTaskCollection( params IProgressTask[] list ) : base( list )
        {
        }

        public IEnumerable<IProgressTask> GetTasks( bool acceptCache )
        {
            // Hands back the collection itself as the task sequence.
            return this;
        }
    }
}
