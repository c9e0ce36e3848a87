/*
 * Provides the shared shape of diagnostics that flag a member lacking a relationship attribute. It
 * holds lists of attribute type names, a fixed title, and builds the message arguments. Subclasses
 * supply only the identifier, message format and severity.
 */
using JetBrains.Annotations;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Diagnostics;
using PostSharp.Constraints;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    [PostSharp.Patterns.Threading.Immutable]
    internal abstract partial class MemberRelationshipActionDiagnosticBaseActionRule : CustomAttributeQuickActionRule, IQuickActionDiagnostic
    {
        /// <summary>
        /// Attribute types are listed by full name as plain strings, so these public arrays can be
        /// used without referencing the attribute types themselves.
        /// </summary>
        public static readonly string[] LegacyAggregatableAttributes = new string[]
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

        public static readonly string[] AggregatableAttributes = new string[]
            {
				"PostSharp.Patterns.Model.AggregatableAttribute",
                "PostSharp.Patterns.Model.DisposableAttribute",
                "PostSharp.Patterns.Recording.RecordableAttribute",
                "PostSharp.Patterns.Recording.EditableObjectAttribute",
            };

        /// <summary>
        /// These are the three attributes named in the title and in the derived message format.
        /// </summary>
        public static readonly string[] MemberRelationshipAttributes = new string[] { "PostSharp.Patterns.Model.ParentAttribute", "PostSharp.Patterns.Model.ChildAttribute", "PostSharp.Patterns.Model.ReferenceAttribute" };

        /// <summary>
        /// Each concrete rule supplies these three values; the COM002 rule reports an error.
        /// </summary>
        public abstract SeverityType Severity { get; }
		public abstract string Id { get; }
        public abstract string MessageFormat { get;  }

		public string Title => "Missing [Child], [Reference] or [Parent] custom attribute.";

		/// <summary>
		/// Returns exactly two arguments, in the order the derived format expects. For a member
		/// Name declared on type Order, the arguments are Order then Name, and the message reads
		/// Order.Name.
		/// </summary>
		public object[] GetMessageArguments( QuickActionContext context )
		{			
			return new object[] { context.CodeElement.DeclaringTypeDisplayName, context.CodeElement.DisplayName };
        }
    }
}
