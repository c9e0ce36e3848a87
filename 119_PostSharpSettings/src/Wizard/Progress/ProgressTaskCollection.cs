/*
 * Wraps a list of progress tasks as a read-only collection that also acts as a task provider,
 * handing itself back as an already-completed result.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.Settings.Wizard.Progress
{
    public class ProgressTaskCollection : ReadOnlyCollection<IProgressTask>, IProgressTaskProvider
    {
        public ProgressTaskCollection( IList<IProgressTask> list ) : base( list )
        {
        }

        public ProgressTaskCollection( params IProgressTask[] list ) : base( list )
        {   
        }

        public Task<IEnumerable<IProgressTask>> GetTasksAsync( bool acceptCache, CancellationToken cancellationToken )
        {
            // The cache flag and token are ignored, and every call returns this same collection
            // instance.
            return Task.FromResult<IEnumerable<IProgressTask>>( this );

        }
    }
}
