/*
 * Connects Roslyn code actions to PostSharp quick-action instances, so one object can serve as
 * both. Caption and Description come from the wrapped IQuickAction unless a subclass overrides
 * Caption. Applying the action records a feature-usage metric before Roslyn computes the
 * operations, but previewing it does not. Running it only through the Roslyn operations is
 * supported.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CodeActions;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Ceip;
using PostSharp.VisualStudio.Services.QuickAction;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.SinceVS140.Services.QuickAction
{
    [Immutable]
    internal abstract class PsCodeAction : CodeAction, IQuickActionInstance
    {
        /// <summary>
        /// This is the action that created the instance, and the instance only refers to it without
        /// owning it.
        /// </summary>
        [Reference]
        private readonly IQuickAction quickAction;

        protected PsCodeAction( IQuickAction quickAction )
        {
            this.quickAction = quickAction;
        }

        public IQuickAction QuickAction => this.quickAction;

        public float Priority => 0;

        /// <summary>
        /// Title is sealed so the text Roslyn shows always equals Caption, which means subclasses
        /// change that text by overriding Caption.
        /// </summary>
        public sealed override string Title => this.Caption;

        public virtual string Caption => this.quickAction.Caption;

        public string Description => this.quickAction.Description;

        bool IQuickActionInstance.HasDialog => false;

        bool IQuickActionInstance.IsEnabled => true;

        bool IQuickActionInstance.IsInvokeSupported => false;

        /// <summary>
        /// This calls base.ComputeOperationsAsync directly and skips the override below, so opening
        /// a preview is not counted as usage.
        /// </summary>
        protected override Task<IEnumerable<CodeActionOperation>> ComputePreviewOperationsAsync(CancellationToken cancellationToken)
        {
            return base.ComputeOperationsAsync(cancellationToken);
        }

        protected override Task<IEnumerable<CodeActionOperation>> ComputeOperationsAsync(CancellationToken cancellationToken)
        {
            // The metric key is the rule's runtime type name, for example "ChildFieldTypeRule".
            MetricsUtilities.ReportFeatureUsage( this.QuickAction.Rule.GetType().Name);
            return base.ComputeOperationsAsync(cancellationToken);
        }

        /// <summary>
        /// IsInvokeSupported is false, so a direct Invoke throws and the action must be applied
        /// through Roslyn's operations.
        /// </summary>
        void IQuickActionInstance.Invoke(CancellationToken cancellationToken) => throw new NotSupportedException();
    }
}
