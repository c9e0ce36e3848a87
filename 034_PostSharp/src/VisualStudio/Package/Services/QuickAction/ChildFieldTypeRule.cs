/*
 * Defines the quick-action rule behind diagnostic COM008, an error on child fields or properties
 * whose type breaks the collection rule, and offers one action per diagnostic that changes the
 * member's type. The action instance is a Roslyn code action whose changed document comes from a
 * rewriter, and whose caption names the replacement type. PsCodeAction bridges Roslyn's CodeAction
 * to IQuickActionInstance: it sends Title to Caption and reports feature usage only when real
 * operations are computed, not for previews.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis.CodeActions;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Ceip;
using PostSharp.VisualStudio.Package.Services.QuickAction.Rewriters;
using PostSharp.VisualStudio.Services.QuickAction;

namespace PostSharp.VisualStudio.Package.Services.QuickAction
{
    [Export( typeof (IQuickActionRule) )]
    internal partial class ChildFieldTypeRule : QuickActionRule, IQuickActionDiagnostic
    {
        public string Id
        {
            get { return "COM008"; }
        }

        public string MessageFormat
        {
            get
            {
                return
                    "The type of {0} is invalid. Child fields or properties must use AdvisableCollection, AdvisableDictionary or AdvisableHashSet as the only collection types. Alternatively the type of the field or property can be an interface, as long as it is assigned to a AdvisableCollection, AdvisableDictionary or AdvisableHashSet at runtime.";
            }
        }

        public SeverityType Severity
        {
            get { return SeverityType.Error; }
        }

        public string Title
        {
            get { return "Invalid field type."; }
        }

        public object[] GetMessageArguments( QuickActionContext context )
        {
            // The single argument fills the {0} placeholder of MessageFormat with the member's
            // display name.
            return new object[] {context.CodeElement.DisplayName};
        }

        protected override void PopulateActions( IList<IQuickAction> quickActions )
        {
            // Exactly one action is registered, so every COM008 diagnostic offers the same single
            // fix.
            quickActions.Add( new Action( this ) );
        }

        [ Freezable]
        private partial class Action : QuickAction
        {
            public override IQuickActionInstance CreateInstance( QuickActionContext context )
            {
                // The cast assumes a Roslyn context; any other context type throws
                // InvalidCastException here.
                return new ActionInstance( this, (RoslynContext) context );
            }
        }

        [Immutable]
        private partial class ActionInstance : PsCodeAction
        {
            [Reference] private readonly IChildFieldTypeRewriter rewriter;

            protected override Task<Microsoft.CodeAnalysis.Document> GetChangedDocumentAsync( CancellationToken cancellationToken )
            {
                // The rewriter produces the whole changed document; it also supplies the new type
                // shown in Caption.
                return this.rewriter.Rewrite();
            }

            public override string Caption
            {
                get { return "Change type to " + this.rewriter.NewType; }
            }
        }
    }

    [Immutable]
    internal abstract class PsCodeAction : CodeAction, IQuickActionInstance
    {
        [Reference] private readonly IQuickAction quickAction;

        protected PsCodeAction( IQuickAction quickAction )
        {
            this.quickAction = quickAction;
        }

        public IQuickAction QuickAction => this.quickAction;

        public float Priority => 0;

        /// <summary>
        /// Sealed so subclasses customise the display text only through Caption, as ActionInstance
        /// does to show "Change type to" plus the rewriter's type.
        /// </summary>
        public sealed override string Title => this.Caption;

        public virtual string Caption => this.quickAction.Caption;

        public string Description => this.quickAction.Description;

        bool IQuickActionInstance.HasDialog => false;

        bool IQuickActionInstance.IsEnabled => true;

        bool IQuickActionInstance.IsInvokeSupported => false;

        protected override Task<IEnumerable<CodeActionOperation>> ComputePreviewOperationsAsync( CancellationToken cancellationToken )
        {
            // Calls the base ComputeOperationsAsync directly, bypassing this class's override, so
            // showing a preview does not report feature usage.
            return base.ComputeOperationsAsync( cancellationToken );
        }

        protected override Task<IEnumerable<CodeActionOperation>> ComputeOperationsAsync( CancellationToken cancellationToken )
        {
            // The rule's class name is the usage key, for example "ChildFieldTypeRule" for the
            // rule above.
            MetricsUtilities.ReportFeatureUsage(this.QuickAction.Rule.GetType().Name);
            return base.ComputeOperationsAsync( cancellationToken );
        }

        void IQuickActionInstance.Invoke( CancellationToken cancellationToken )
        {
            // Execution goes through the Roslyn operations path instead; IsInvokeSupported returns
            // false to match this.
            throw new NotSupportedException();
        }
    }
}
