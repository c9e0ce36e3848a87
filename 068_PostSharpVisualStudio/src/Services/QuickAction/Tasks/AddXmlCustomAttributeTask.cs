/*
 * Adds a custom attribute, with its namespace, assembly, properties and condition, to the
 * solution's project documents as a multicast aspect, run as a short progress task. Execute hands
 * ProjectDocument.Transform a callback that makes the change on each document it is given.
 */
using EnvDTE;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.VisualStudio.Services.Serialization;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Services.QuickAction.Tasks
{
    [Immutable]
    internal class AddXmlCustomAttributeTask : IProgressTask
    {
        [Reference]
        private readonly Solution solution;
        private readonly string attributeName;
        private readonly string attributeNamespace;
        private readonly string attributeAssembly;

        [Child]
        private ImmutableDictionary<string, string> attributeProperties;

        private readonly string condition;

        public AddXmlCustomAttributeTask(Solution solution, string attributeName, string attributeNamespace, string attributeAssembly, Dictionary<string, string> attributeProperties, string condition)
        {
            this.solution = solution;
            this.attributeName = attributeName;
            this.attributeNamespace = attributeNamespace;
            this.attributeAssembly = attributeAssembly;
            // Copies the caller's dictionary into an immutable one, so later edits to the passed
            // dictionary do not reach the task; a null dictionary throws here.
            this.attributeProperties = attributeProperties.ToImmutableDictionary();
            this.condition = condition;
        }

        public string Caption => $"Add custom attribute [{this.attributeName}].";

        public bool IsLongRunning => false;

        /// <summary>
        /// Handlers are discarded and no change is ever raised, since no field changes after
        /// construction.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged
        {
            add { }
            remove { }
        }

        /// <summary>
        /// Works synchronously on the calling thread and returns an already completed task;
        /// observer and cancellationToken are not consulted.
        /// </summary>
        public Task Execute(IProgressTaskObserver observer, CancellationToken cancellationToken)
        {
            ProjectDocument.Transform(this.solution,
                pd =>
                {
                    pd.AddMulticastAspect(this.attributeName, this.attributeNamespace, this.attributeAssembly, this.attributeProperties, this.condition);
                    return true;
                });

            return Task.FromResult(true);
        }
    }
}
