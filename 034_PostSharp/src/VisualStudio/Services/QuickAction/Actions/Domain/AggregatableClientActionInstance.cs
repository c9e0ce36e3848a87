/*
 * Adds Child or Parent attributes from PostSharp.Patterns.Model to the members a user picks, and
 * supplies the wizard that lets them pick. GetUserInterface fills State.Members from the context's
 * code element, and GetTasksAsync later turns each enabled entry of that same list into a code
 * transformation task. Tasks from the base action always run before the per-member tasks. The
 * assistant also gets a documentation article on parent/child relationships.
 */
using JetBrains.Annotations;
using Microsoft.CodeAnalysis;
using Microsoft.VisualStudio.Shell;
using PostSharp.Extensibility;
using PostSharp.Patterns.Diagnostics;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Serialization;
using PostSharp.Settings;
using PostSharp.Settings.Wizard;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.VisualStudio.Services.Assistant;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.Language.TransformationSpecs;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.View.Dialogs.Model;
using PostSharp.VisualStudio.View.Dialogs;
using PostSharp.VisualStudio;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections;
using System.ComponentModel.Composition;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    [Immutable]
    public partial class AggregatableClientActionInstance : CustomAttributeQuickActionInstance
    {
        /// <summary>
        /// The cast in State relies on this override, because base.State then holds the derived
        /// state type.
        /// </summary>
        protected override QuickActionInstanceState CreateState()
            => new AggregatableClientActionInstanceState();

        public new AggregatableClientActionInstanceState State
            => (AggregatableClientActionInstanceState)base.State;

        public override async Task<IEnumerable<IProgressTask>> GetTasksAsync(bool acceptCache, CancellationToken cancellationToken)
        {
            List<IProgressTask> tasks = new List<IProgressTask>();

            tasks.AddRange(await base.GetTasksAsync(acceptCache, cancellationToken));

            // Members turned off in the UI add no task, so an empty or fully disabled list returns
            // only the base tasks.
            foreach (AggregatableFieldViewModel member in this.State.Members)
            {
                if (!member.IsEnabled)
                    continue;

                ImmutableDictionary<string, string> metadata = null;
                string attributeName;

                // Any relationship kind not listed here takes the default branch and is skipped
                // with no task, not reported as an error.
                switch (member.RelationshipKind)
                {
                    case FieldRelationshipKind.Child:

                        attributeName = "Child";
                        break;

                    case FieldRelationshipKind.Parent:

                        attributeName = "Parent";
                        break;

                    case FieldRelationshipKind.ChildCollectionOfReferences:

                        attributeName = "Child";
                        // A collection of references still uses the Child attribute, but its items
                        // are marked with ItemsRelationship set to RelationshipKind.Reference.
                        metadata = ImmutableDictionary.Create<string, string>().Add("ItemsRelationship", "RelationshipKind.Reference");
                        break;

                    default:
                        continue;
                }



                // Each rewriter targets the member's own code element and adds the
                // PostSharp.Patterns.Model import.
                var codeEnhancer = await new AddCustomAttributeSpec(member.MemberName,
                    new AttributeDescription(attributeName,
                        metadata,
                        null,
                        imports: ImmutableList.Create("PostSharp.Patterns.Model")),
                    member.CodeElement)

                    .CreateRewriterAsync(cancellationToken);

                tasks.Add(new CodeTransformationProgressTask(codeEnhancer));
            }

            return tasks;
        }

        public sealed override IWizardProcess GetUserInterface()
        {
            // Members are filled before the base UI is built, and the count check below depends on
            // them.
            this.State.PopulateMembers(this.Context.CodeElement);

            var ui = base.GetUserInterface();

            if (this.State.Members.Count > 0)
            {
                var model = new AggregatableClientProcess(this.State);

                // When the base action has no UI, the member process is shown alone; otherwise the
                // base UI comes first.
                if (ui == null)
                    return model;
                else
                    return new CompositeProgressProcess(new IWizardProcess[] { ui, model });
            }
            else
            {
                return ui;
            }
        }

        public override void PopulateAssistantTasks(AssistantContent assistantContent)
        {
            base.PopulateAssistantTasks(assistantContent);
            var name = this.Context.CodeElement.Name;

            assistantContent.DocumentationArticles.Add(new DocumentationArticle("aggregatable", "Implementing Parent/Child Relationships"));
        }
    }
}
