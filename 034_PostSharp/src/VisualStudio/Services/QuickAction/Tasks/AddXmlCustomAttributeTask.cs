/*
 * Builds a quick-action step that adds a multicast custom attribute to a solution's project
 * document. The constructor snapshots every argument into read-only fields. ExecuteAsync passes
 * the DTE solution to ProjectDocument.Transform, whose callback calls AddMulticastAspect with the
 * stored name, namespace, assembly, properties and condition. All of this work finishes before
 * ExecuteAsync returns.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Services.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel;

namespace PostSharp.VisualStudio.Services.QuickAction.Tasks
{
    [Immutable]
    class AddXmlCustomAttributeTask : IProgressTask
    {
        [Reference]
        readonly PsSolutionInfo solution;

        readonly string attributeName;
        readonly string attributeNamespace, attributeAssembly;
        [Child]
        private ImmutableDictionary<string, string> attributeProperties;
        readonly string condition;

        public AddXmlCustomAttributeTask( PsSolutionInfo solution, string attributeName, string attributeNamespace, string attributeAssembly, Dictionary<string, string> attributeProperties, string condition )
        {
            this.solution = solution;
            this.attributeName = attributeName;
            this.attributeNamespace = attributeNamespace;
            this.attributeAssembly = attributeAssembly;
            // ToImmutableDictionary copies the caller's dictionary, so later edits to it do not
            // reach this task; a null dictionary makes this call throw.
            this.attributeProperties = attributeProperties.ToImmutableDictionary();
            this.condition = condition;
        }


        public string Caption
        {
            get
            {
                return string.Format( "Add custom attribute [{0}].", this.attributeName );
            }
        }

        public bool IsLongRunning
        {
            get
            {
                return false;
            }
        }

        public Task ExecuteAsync( IProgressTaskObserver observer, CancellationToken cancellationToken )
        {

            ProjectDocument.Transform(
                        this.solution.DteSolution,
                        pd => { pd.AddMulticastAspect( this.attributeName, this.attributeNamespace, this.attributeAssembly,
                            this.attributeProperties,
                            this.condition );

                            return true;
                        } );

            // The transform has already run synchronously above, so an already-completed task is
            // returned; the observer and cancellation token are never consulted.
            return Task.FromResult( true );
        }

        public event PropertyChangedEventHandler PropertyChanged
        {
            // Handlers are dropped and the event is never raised, since none of the task's state
            // changes after construction.
            add { }
            remove { }
        }
    }
}
