/*
 * Queues a progress task that adds a multicast aspect, given by attribute name, namespace,
 * assembly, property values and a condition, to a Visual Studio solution's project documents. The
 * constructor fixes all inputs. Execute passes ProjectDocument.Transform a callback that calls
 * AddMulticastAspect on the document it receives, then returns at once.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;

using EnvDTE;

using PostSharp.Constraints;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.VisualStudio.Services.Serialization;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

using ThreadingAspects = PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction.Tasks
{
    internal class AddXmlCustomAttributeTask : IProgressTask
    {
        [Reference]
        private readonly Solution solution;
        private readonly string attributeName;
        private readonly string attributeNamespace;
        private readonly string attributeAssembly;

        [Child]
        private readonly ImmutableDictionary<string, string> attributeProperties;

        private readonly string condition;

        public AddXmlCustomAttributeTask( Solution solution, string attributeName, string attributeNamespace, string attributeAssembly,
                                          Dictionary<string, string> attributeProperties, string condition )
        {
            this.solution = solution;
            this.attributeName = attributeName;
            this.attributeNamespace = attributeNamespace;
            this.attributeAssembly = attributeAssembly;
            // Copies the caller's dictionary into an immutable one, so later edits to the argument
            // do not reach this task; a null argument throws here.
            this.attributeProperties = attributeProperties.ToImmutableDictionary();
            this.condition = condition;
        }

        /// <summary>
        /// For attributeName "Foo" this yields "Add custom attribute [Foo].".
        /// </summary>
        public string Caption => "Add custom attribute [" + this.attributeName + "].";
        public bool IsLongRunning => false;

        public Task Execute( IProgressTaskObserver observer, CancellationToken cancellationToken )
        {
            ProjectDocument.Transform( this.solution, pd =>
            {
                pd.AddMulticastAspect( this.attributeName, this.attributeNamespace, this.attributeAssembly,
                   this.attributeProperties, this.condition );

                return true;
            } );

            // The work has already run synchronously inside Transform, so a completed task is
            // returned; observer and cancellationToken are never consulted.
            return Task.FromResult( true );

        }
    }
}
