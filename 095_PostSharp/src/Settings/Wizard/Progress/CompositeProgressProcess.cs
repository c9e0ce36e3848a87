/*
 * Combines several wizard processes into one. GetParts turns each child, in order, into a wizard
 * part for the given controller. GetTasks concatenates the tasks of those children that also
 * provide progress tasks. ProgressTaskCollection wraps a fixed list of tasks so that the list
 * itself can act as such a provider.
 */
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace PostSharp.Settings.Wizard.Progress
{
    [Immutable]
    public class CompositeProgressProcess : IProgressProcess, IProgressTaskProvider
    {        
        [Child( ItemsRelationship = RelationshipKind.Reference )]        
        ImmutableArray<IWizardProcess> processes {get;set;}

        public virtual IWizardPart[] GetParts( IWizardController controller )
        {
            return this.processes.Select( p => p.ToWizardPart( controller ) ).ToArray();
        }

        public virtual IEnumerable<IProgressTask> GetTasks( bool acceptCache )
        {
            // Children that are not IProgressTaskProvider add no tasks; acceptCache is passed
            // unchanged to each provider.
            return this.processes.OfType<IProgressTaskProvider>().SelectMany( x => x.GetTasks( acceptCache ) );
        }

        protected CompositeProgressProcess( IWizardProcess[] processes )
        {
            this.processes = ImmutableArray.Create( processes );
        }
    }

    public class ProgressTaskCollection : System.Collections.ObjectModel.ReadOnlyCollection<IProgressTask>, IProgressTaskProvider
    {
        public ProgressTaskCollection( IList<IProgressTask> list ) : base( list )
        {
        }

        public ProgressTaskCollection( params IProgressTask[] list ) : base( list )
        {
        }

        public IEnumerable<IProgressTask> GetTasks( bool acceptCache )
        {
            // The collection is its own task sequence, so acceptCache has no effect here.
            return this;
        }
    }
}
