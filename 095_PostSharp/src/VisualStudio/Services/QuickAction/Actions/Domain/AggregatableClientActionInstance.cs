/*
 * Runs the Aggregatable quick action on one class: it collects the class's members, shows a wizard
 * page for them, and turns the user's choices into attribute-adding tasks. GetUserInterface fills
 * State.Members, and GetTasks reads that same list. GetTasks therefore yields member tasks only
 * after the members have been populated. It also adds documentation and code-fix entries to the
 * assistant.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using PostSharp.VisualStudio.Services.Assistant;
using PostSharp.VisualStudio.Services.QuickAction.Tasks;
using PostSharp.VisualStudio.View.Dialogs.Model;
using PostSharp.Settings.Wizard;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    [Immutable]
    [AggregatableAttribute]
    public class AggregatableClientActionInstance : CustomAttributeQuickActionInstance
    {
        protected override QuickActionInstanceState CreateState()
        {
            return new AggregatableClientActionInstanceState();
        }
        
        /// <summary>
        /// The cast holds because CreateState always returns this state type.
        /// </summary>
        public new AggregatableClientActionInstanceState State => (AggregatableClientActionInstanceState)base.State;

        public override IEnumerable<IProgressTask> GetTasks( bool acceptCache)
        {
            // Tasks from the base class come first, and the attribute tasks for members follow
            // them.
            foreach ( var task in base.GetTasks( acceptCache ) )
                yield return task;

            foreach (AggregatableFieldViewModel field in this.State.Members)
            {
                if (field.IsEnabled)
                {
                    string attributeName;
                    // Each relationship kind maps to an attribute short name, resolved through the
                    // PostSharp.Patterns.Model import. For example, a member marked Parent yields
                    // [Parent], while any other kind hits continue and moves on to the next member
                    // without a task.
                    switch (field.RelationshipKind)
                    {
                        case FieldRelationshipKind.Child: attributeName = "Child"; break;
                        case FieldRelationshipKind.Reference: attributeName = "Reference"; break;
                        case FieldRelationshipKind.Parent: attributeName = "Parent"; break;
                        default: continue;
                    }

                    AggregatableFieldViewModel field1 = field;
                    yield return
                        new AddCustomAttributeTask(field1.CodeElement, 
                                                   field.MemberName, 
                                                   new AttributeDescription
                                                   {
                                                       Name = attributeName,
                                                       Imports =  ImmutableList.Create( "PostSharp.Patterns.Model" )
                                                   });

                }
            }
        }

        public sealed override IWizardProcess GetUserInterface()
        {
            // Members must be populated before the member count is checked and the process is
            // built. This is also where the list GetTasks later iterates comes from.
            this.State.PopulateMembers(this.Context.CodeElement);

            IWizardProcess baseProcess = base.GetUserInterface();

            // When there are no members, only the base process is returned, and it may be null.
            // When there are members, the new page is either used alone or chained after the base
            // process.
            if (this.State.Members.Count > 0)
            {
                AggregatableClientProcess process = new AggregatableClientProcess(this.State);
                if (baseProcess == null)
                {
                    return process;
                }
                else
                {
                    return new CompositeProgressProcess(baseProcess, process);
                }
            }

            return baseProcess;
        }

        public override void PopulateAssistantTasks(AssistantContent assistantContent)
        {
            base.PopulateAssistantTasks(assistantContent);
            // The class name is substituted into both code-fix messages below.
            var className = this.Context.CodeElement.Name;
            assistantContent.DocumentationArticles.Add(
                new DocumentationArticle( "aggregatable", "Implementing Parent/Child Relationships"));
            // The diagnostic codes listed with each fix tie it to the messages it resolves.
            assistantContent.CodeFixes.Add(
                new CodeFixAssistantItem("aggregatable-child-classes",
                                         "Add [Child] and [Reference] to instance fields",
                                         $"Class {className} and its derived classes now implicitly implement the Aggregatable pattern. Their fields and automatic properties must be annotated with [Child], [Reference] and [Parent] custom attributes.",
                                         new[] {"COM002", "COM005"}));

            assistantContent.CodeFixes.Add(
                new CodeFixAssistantItem("aggregatable-child-field",
                                         "Change type of children collections",
                                         $"System collection types are not supported on children fields. For all colleciton fields of class {className} and its derived classes, change the type to an interface or to a AdvisableCollection, AdvisableDictionary or AdvisableKeyedCollection.",
                                         new[] {"COM008"}));
        }
    }
}
