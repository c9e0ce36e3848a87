/*
 * Shared base for diagnostics about a member that lacks a relationship attribute. Subclasses
 * supply the id, severity and message format. This class fixes the title, fills the message with
 * the declaring type and member names, and offers three fixes that annotate the member as Child,
 * Reference or Parent.
 */
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.VisualStudio.Utils;
using System.Collections.Generic;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    abstract class MemberRelationshipActionDiagnosticBase : CustomAttributeQuickActionRule, IQuickActionDiagnostic
    {
        /// <summary>
        /// Full type names of attributes, kept as public lists for name comparisons.
        /// </summary>
        public static readonly string[] LegacyAggregatableAttributes = { "PostSharp.Patterns.Threading.ImmutableAttribute", "PostSharp.Patterns.Threading.FreezableAttribute", "PostSharp.Patterns.Threading.SynchronizedAttribute", "PostSharp.Patterns.Threading.ReaderWriterSynchronizedAttribute", "PostSharp.Patterns.Threading.ThreadUnsafeAttribute", "PostSharp.Patterns.Threading.ThreadAwareAttribute", "PostSharp.Patterns.Threading.PrivateStateAwareAttribute", "PostSharp.Patterns.Threading.ActorAttribute", "PostSharp.Patterns.Threading.ThreadAffine", "PostSharp.Patterns.Threading.PrivateThreadAware" };

        public static readonly string[] AggregatableAttributes = { "PostSharp.Patterns.Model.AggregatableAttribute", "PostSharp.Patterns.Model.DisposableAttribute", "PostSharp.Patterns.Recording.RecordableAttribute", "PostSharp.Patterns.Recording.EditableObjectAttribute" };

        /// <summary>
        /// These three names are the relationship attributes that the offered fixes add or remove.
        /// </summary>
        public static readonly string[] MemberRelationshipAttributes = { "PostSharp.Patterns.Model.ParentAttribute", "PostSharp.Patterns.Model.ChildAttribute", "PostSharp.Patterns.Model.ReferenceAttribute" };


        public abstract SeverityType Severity { get; }

        public abstract string Id { get; }

        public string Title => "Missing [Child], [Reference] or [Parent] custom attribute.";

        public abstract string MessageFormat { get; }

        /// <summary>
        /// Adds no names, so this rule keeps an empty exclusion list.
        /// </summary>
        protected override void PopulateExcludingCustomAttributes(List<string> customAttributes)
        {
        }

        /// <summary>
        /// For a member Name declared on Customer, this returns the type's display name and then
        /// the member's, so {0}.{1} reads Customer.Name.
        /// </summary>
        public object[] GetMessageArguments( QuickActionContext context ) => new object[] { context.CodeElement.DeclaringTypeDisplayName, context.CodeElement.DisplayName };


        /// <summary>
        /// All three fixes share this rule and are listed in this order: Child, Reference, Parent.
        /// </summary>
        protected override void PopulateActions( IList<IQuickAction> quickActions )
        {
            quickActions.Add( new ChildAction( this ) );
            quickActions.Add( new ReferenceAction( this ) );
            quickActions.Add( new ParentAction( this ) );
        }
    }
}
