using System.Collections.Generic;
using System.Collections.Immutable;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.HQ.Wizard.Progress
{
    // The processes that Main runs in one wizard (licence, compiled images, tools), as one progress process; no part
    // has it for this line's synchronous wizard (119's is the settings' asynchronous one): written from its caller.
    [Immutable]
    public class CompositeProgressProcess : IProgressProcess
    {
        [Child( ItemsRelationship = RelationshipKind.Child )]
        private ImmutableArray<IWizardProcess> processes;

        public CompositeProgressProcess( IWizardProcess[] processes )
        {
            this.processes = ImmutableArray.Create( processes );
        }

        public IWizardPart[] GetParts( IWizardController controller )
        {
            List<IWizardPart> parts = new List<IWizardPart>();

            foreach ( IWizardProcess process in this.processes )
            {
                parts.Add( process.ToWizardPart( controller ) );
            }

            return parts.ToArray();
        }

        public IEnumerable<IProgressTask> GetTasks( bool acceptCache )
        {
            List<IProgressTask> tasks = new List<IProgressTask>();

            foreach ( IWizardProcess process in this.processes )
            {
                if ( process is IProgressTaskProvider progressTaskProvider )
                {
                    tasks.AddRange( progressTaskProvider.GetTasks( acceptCache ) );
                }
            }

            return tasks;
        }
    }
}
