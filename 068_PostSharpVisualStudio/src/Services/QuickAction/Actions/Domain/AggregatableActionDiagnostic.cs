/*
 * Offers a quick action on classes that carry none of the aggregatable custom attributes, then
 * lets the user mark the class's members with Child, Reference or Parent. At initialization the
 * rule gathers the accepted attribute names from a built-in name plus every imported provider, and
 * filters out elements already carrying any of them. The rule's single action creates an instance
 * per context. Its GetUserInterface fills the state's member list from the code element, and
 * GetTasks reads that list to emit one attribute task per enabled member.
 */
using PostSharp.Extensibility;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.VisualStudio.Services.Assistant;
using PostSharp.VisualStudio.Services.QuickAction.Filters;
using PostSharp.VisualStudio.Services.QuickAction.Tasks;
using PostSharp.VisualStudio.View.Dialogs.Model;
using PostSharp.VisualStudio.Utils;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Collections.Immutable;
using System.Linq;
using PostSharp.VisualStudio.Settings;
using PostSharp.Constraints;
using PostSharp.VisualStudio.View;
using PostSharp.VisualStudio.Workspace.Reflection;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    [Export( typeof(IQuickActionRule) )]
    [Export( typeof(AggregatableActionDiagnostic) )]
    internal sealed partial class AggregatableActionDiagnostic : CustomAttributeQuickActionRule
    {
        /// <summary>
        /// Filled by MEF with every exported provider and read only in Initialize.
        /// </summary>
        [PostSharp.Patterns.Model.Reference]
        [ImportMany]
        IEnumerable<AggregatableAttributeQuickActionDiagnostic> aggregatableAttributeProviders;

        [Child]
        public IList<string> AggregatableAttributes { get; private set; }
         
        protected override void Initialize()
        {
            base.Initialize();

            // A new collection is built on each Initialize, so names from an earlier call are not
            // carried over.
            this.AggregatableAttributes = new AdvisableCollection<string>();
            this.AggregatableAttributes.Add( "PostSharp.Patterns.Model.AggregatableAttribute" );
            foreach (var provider in this.aggregatableAttributeProviders)
            {
                // Each provider may append further attribute names that count as aggregatable.
                provider.PopulateAggregatabe( this.AggregatableAttributes );
            }

            // The OrFilter matches an element carrying any listed attribute; negating it limits
            // the rule to elements that carry none of them.
            this.AddFilter( new OrFilter( new CustomAttributeFilter(this.AggregatableAttributes.ToArray()) ).Negate() );
        }

        protected override void PopulateActions(IList<IQuickAction> quickActions)
        {
            quickActions.Add(new AggregatableAction(this));
        }

        [Freezable]
        private sealed partial class AggregatableAction : CustomAttributeQuickAction
        {
            public override IQuickActionInstance CreateInstance(QuickActionContext context)
            {
                // A fresh instance is bound to each context, so member selections are not shared
                // between invocations.
                return new AggregatableClientActionInstance(this, context);
            }
        }
    }

    public partial class AggregatableClientActionInstance : CustomAttributeQuickActionInstance
    {
        protected override QuickActionInstanceState CreateState()
        {
            return new AggregatableClientActionInstanceState();
        }

        /// <summary>
        /// The cast holds because CreateState returns this state type, which the base class stores
        /// as State.
        /// </summary>
        public new AggregatableClientActionInstanceState State => (AggregatableClientActionInstanceState)base.State;

        public override IEnumerable<IProgressTask> GetTasks( bool acceptCache )
        {
            // Base tasks are yielded before any member tasks.
            foreach ( var task in base.GetTasks( acceptCache ) )
            {
                yield return task;
            }


            foreach ( var field in this.State.Members )
            {
                // Members the user disabled get no attribute.
                if (field.IsEnabled)
                {
                    string attributeType;
                    switch (field.RelationshipKind)
                    {
                        case FieldRelationshipKind.Child:
                            attributeType = "Child";
                            break;

                        case FieldRelationshipKind.Reference:
                            attributeType = "Reference";
                            break;

                        case FieldRelationshipKind.Parent:
                            attributeType = "Parent";
                            break;

                        // Any other relationship kind produces no task, and continue moves on to
                        // the next member.
                        default:
                            continue;
                    }

                    // The addition of this local variable prevents the compiler from merging subsequent invocations.
						var fieldCopy = field;
                    // The short attribute name is used, with Imports giving the namespace it
                    // resolves from.
                    yield return new AddCustomAttributeTask( fieldCopy.CodeElement, field.MemberName, new AttributeDescription
                    {
                            Name = attributeType,
                            Imports = ImmutableList.Create( "PostSharp.Patterns.Model" )
                    } );
                }
            }        
        }

        public sealed override IWizardProcess GetUserInterface()
        {
            // Members are read again from the current code element on every call, and this is the
            // list GetTasks later walks.
            this.State.PopulateMembers( this.Context.CodeElement );

            var processesInSequence = base.GetUserInterface();
            // A class with no members gets no member page.
            var membersProcess = this.State.Members.Count > 0 ? new AggregatableClientProcess(this.State) : null;

            // If only one process exists it is returned alone; if both exist they are combined,
            // with the base process passed first.
            if ( processesInSequence == null )
            {
                return membersProcess;
            }
            else if ( membersProcess == null )
            {
                return processesInSequence;
            }
            else
            {
                return new CompositeProgressProcess( processesInSequence, membersProcess );
            }
        }

        public override void PopulateAssistantTasks( AssistantContent assistantContent )
        {
            base.PopulateAssistantTasks( assistantContent );

            // The class name is interpolated into both code-fix messages below.
            var className = this.Context.CodeElement.Name;

            assistantContent.DocumentationArticles.Add( new DocumentationArticle( "aggregatable", "Implementing Parent/Child Relationships" ) );

            // Each code fix carries the diagnostic codes it addresses, here two codes and one
            // below.
            assistantContent.CodeFixes.Add( new CodeFixAssistantItem( "aggregatable-child-classes", "Add [Child] and [Reference] to instance fields",
                $"Class {className} and its derived classes now implicitly implement the Aggregatable pattern. Their fields and automatic properties must be annotated with [Child], [Reference] and [Parent] custom attributes.", new[] { "COM002", "COM005" } ) );

            assistantContent.CodeFixes.Add( new CodeFixAssistantItem( "aggregatable-child-field", "Change type of children collections",
                $"System collection types are not supported on children fields. For all colleciton fields of class {className} and its derived classes, change the type to an interface or to a AdvisableCollection, AdvisableDictionary or AdvisableKeyedCollection.", new[] { "COM008" } ) );
        }
    }
}
