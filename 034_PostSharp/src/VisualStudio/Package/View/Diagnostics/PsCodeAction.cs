/*
 * Adapts a quick action to Roslyn's CodeAction. The Roslyn title is the caption, which defaults to
 * the quick action's caption and can be overridden by subclasses. Instances report no dialog and
 * always enabled. Direct invocation is unsupported and Invoke throws, so changes come only through
 * CodeAction's document methods.
 */
namespace PostSharp.VisualStudio.Package.View.Diagnostics
{
    using System;

    using Microsoft.CodeAnalysis.CodeActions;
    using Microsoft.CodeAnalysis;

    using PostSharp.VisualStudio.Services.QuickAction;

    abstract class PsCodeAction : CodeAction, IQuickActionInstance, IQuickActionProperties
    {
        private readonly IQuickAction quickAction;
        
        protected PsCodeAction(IQuickAction quickAction)
        {
            this.quickAction = quickAction;
        }

        public IQuickAction QuickAction => this.quickAction;

        public float Priority => 0f;

        public sealed override string Title => this.Caption;

        public virtual string Caption => this.quickAction.Caption;

        public string Description => this.quickAction.Description;

        bool IQuickActionInstance.HasDialog => false;

        bool IQuickActionInstance.IsEnabled => true;

        bool IQuickActionInstance.IsInvokeSupported => false;

        void IQuickActionInstance.Invoke()
        {
            throw new NotSupportedException();
        }
    }
}
