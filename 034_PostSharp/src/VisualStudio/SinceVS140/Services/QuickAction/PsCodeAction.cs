/*
 * Adapts a Roslyn CodeAction to the extension's IQuickActionInstance so that quick actions appear
 * in Roslyn's light bulb. Title, caption and description come from the wrapped IQuickAction unless
 * a subclass overrides Caption. Applying the action reports usage under the owning rule's type
 * name before computing operations, but showing a preview does not. Direct invocation through the
 * interface is not supported, so changes are applied only through Roslyn's operations.
 */
#nullable disable
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CodeActions;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.QuickAction;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Settings.Ceip;

namespace PostSharp.VisualStudio.SinceVS140.Services.QuickAction
{
    [Immutable]
    internal abstract class PsCodeAction : CodeAction, IQuickActionInstance
    {
        [Reference]
        private readonly IQuickAction quickAction;

        protected PsCodeAction( IQuickAction quickAction )
        {
            this.quickAction = quickAction;
        }

        public IQuickAction QuickAction
        {
            get { return this.quickAction; }
        }

        /// <summary>
        /// Sealed, so a subclass changes the shown title only by overriding Caption.
        /// </summary>
        public sealed override string Title { get { return this.Caption; } }

        public virtual string Caption
        {
            get { return this.quickAction.Caption; }
        }

        public string Description
        {
            get { return this.quickAction.Description; }
        }

        public float Priority
        {
            get { return 0f; }
        }

        protected override Task<IEnumerable<CodeActionOperation>> ComputePreviewOperationsAsync( CancellationToken cancellationToken )
        {
            // Calls the base ComputeOperationsAsync directly instead of this class's override, so
            // a preview records no feature usage.
            return base.ComputeOperationsAsync( cancellationToken );
        }

        protected override Task<IEnumerable<CodeActionOperation>> ComputeOperationsAsync( CancellationToken cancellationToken )
        {
            MetricsUtilities.ReportFeatureUsage( this.QuickAction.Rule.GetType().Name );
            return base.ComputeOperationsAsync( cancellationToken );
        }

        bool IQuickActionInstance.HasDialog
        {
            get { return false; }
        }

        bool IQuickActionInstance.IsEnabled
        {
            get { return true; }
        }

        bool IQuickActionInstance.IsInvokeSupported
        {
            get { return false; }
        }

        void IQuickActionInstance.Invoke( CancellationToken cancellationToken )
        {
            // Consistent with IsInvokeSupported returning false; callers must apply the action
            // through Roslyn's operations instead.
            throw new System.NotSupportedException();
        }
    }
}
