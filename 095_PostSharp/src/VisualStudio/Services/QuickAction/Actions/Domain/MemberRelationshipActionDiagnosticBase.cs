/*
 * Shared base for the COM002 and COM005 member-relationship diagnostics, acting both as a
 * custom-attribute quick-action rule and as a diagnostic. Subclasses supply only Id, Severity and
 * MessageFormat. This class fixes the title, builds the message arguments from the context's code
 * element, and offers one fix per relationship attribute. It also publishes static lists of full
 * attribute type names.
 */
using System.Collections.Generic;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using System.ComponentModel.Composition;
using PostSharp.VisualStudio.Code;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    internal abstract class MemberRelationshipActionDiagnosticBase : CustomAttributeQuickActionRule, IQuickActionDiagnostic
    {
        /// <summary>
        /// Full type names under PostSharp.Patterns.Threading, held separately from
        /// AggregatableAttributes below.
        /// </summary>
        public static readonly string[] LegacyAggregatableAttributes =
            new [] 
                {
                    "PostSharp.Patterns.Threading.ImmutableAttribute",
                    "PostSharp.Patterns.Threading.FreezableAttribute", 
                    "PostSharp.Patterns.Threading.SynchronizedAttribute",
                    "PostSharp.Patterns.Threading.ReaderWriterSynchronizedAttribute",
                    "PostSharp.Patterns.Threading.ThreadUnsafeAttribute",
                    "PostSharp.Patterns.Threading.ThreadAwareAttribute",
                    "PostSharp.Patterns.Threading.PrivateStateAwareAttribute",
                    "PostSharp.Patterns.Threading.ActorAttribute",
                    "PostSharp.Patterns.Threading.ThreadAffine",
                    "PostSharp.Patterns.Threading.PrivateThreadAware",
                };

        public static readonly string[] AggregatableAttributes =
            new[] 
                {
                    "PostSharp.Patterns.Model.AggregatableAttribute",
                    "PostSharp.Patterns.Model.DisposableAttribute",
                    "PostSharp.Patterns.Recording.RecordableAttribute",
                    "PostSharp.Patterns.Recording.EditableObjectAttribute",
                };

        /// <summary>
        /// Full names of the three relationship attributes, which correspond to the Child,
        /// Reference and Parent fixes added in PopulateActions.
        /// </summary>
        public static readonly string[] MemberRelationshipAttributes =
            new [] 
                {
                    "PostSharp.Patterns.Model.ParentAttribute",
                    "PostSharp.Patterns.Model.ChildAttribute",
                    "PostSharp.Patterns.Model.ReferenceAttribute",
                };

        public abstract SeverityType Severity { get; }

        public abstract string Id { get; }

        public abstract string MessageFormat { get; }

        /// <summary>
        /// Shared by both subclasses, so COM002 and COM005 show one title and differ only in Id,
        /// severity and message.
        /// </summary>
        public string Title
        {
            get
            {
                return "Missing [Child], [Reference] or [Parent] custom attribute.";
            }
        }

        /// <summary>
        /// Leaves the given list unchanged, adding no excluded attribute names.
        /// </summary>
        protected override void PopulateExcludingCustomAttributes(List<string> customAttributes)
        {

        }

        /// <summary>
        /// Element order matches MessageFormat: for a member Name declared in Customer, {0}.{1}
        /// reads Customer.Name.
        /// </summary>
        public object[] GetMessageArguments( QuickActionContext context )
        {
            return new object[] { context.CodeElement.DeclaringTypeDisplayName, context.CodeElement.DisplayName };
        }

        /// <summary>
        /// Each fix receives this rule, and they are added in Child, Reference, Parent order.
        /// </summary>
        protected override void PopulateActions(IList<IQuickAction> quickActions)
        {
            quickActions.Add(new ChildAction(this));
            quickActions.Add(new ReferenceAction(this));
            quickActions.Add(new ParentAction(this));
        }
    }
}
