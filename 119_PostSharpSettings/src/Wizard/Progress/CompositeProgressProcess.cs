/*
 * Presents several wizard processes as one progress process: it builds one wizard part per process
 * and collects progress tasks only from the processes that also provide tasks. Each process is
 * awaited in turn, so results follow the order of the array given to the constructor.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard;

namespace PostSharp.Settings.Wizard.Progress
{
    [Immutable]
    public class CompositeProgressProcess : IProgressProcess
    {
        [Child( ItemsRelationship = RelationshipKind.Child )]
        private ImmutableArray<IWizardProcess> processes;

        public CompositeProgressProcess( IWizardProcess[] processes )
        {
            // The caller's array is copied into an immutable array, so later changes to that array
            // do not affect this object.
            this.processes = ImmutableArray.Create( processes );
        }

        public async Task<IWizardPart[]> GetPartsAsync( IWizardController controller )
        {
            var parts = new List<IWizardPart>();

            foreach ( var process in this.processes )
            {
                // Parts are awaited one at a time, so the result has one part per process in the
                // same order.
                parts.Add( await process.ToWizardPartAsync( controller ) );
            }

            return parts.ToArray();
        }

        public async Task<IEnumerable<IProgressTask>> GetTasksAsync( bool acceptCache, CancellationToken cancellationToken )
        {
            var tasks = new List<IProgressTask>();

            foreach ( var process in this.processes )
            {
                // Processes that are not task providers still contribute a part but add no tasks.
                if ( process is IProgressTaskProvider progressTaskProvider )
                {
                    var processTasks = await progressTaskProvider.GetTasksAsync( acceptCache, cancellationToken );
                    tasks.AddRange( processTasks );
                }
            }

            return tasks;
        }
    }
}
