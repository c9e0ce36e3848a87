/*
 * Wraps one code enhancer as a quick action instance that can be previewed and applied. Callers
 * get instances from CreateAsync, which returns only after asynchronous initialization has
 * finished. InvokeAsync waits for initialization again and then hands the enhancer, as a
 * one-element array, to the language service to apply its rewrite. Preview is always reported as
 * supported, and the enhancer itself is the only preview rewriter.
 */
using Microsoft.VisualStudio.Threading;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Utilities.ValueTaskConversion;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Services.Language.ErrorHandling;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;


namespace PostSharp.VisualStudio.Services.QuickAction
{
    [Immutable]
    internal sealed partial class CodeRewriterQuickActionInstance : AsyncInitializedObject, IPreviewableQuickActionInstance
    {
        [Reference]
        private readonly IQuickAction quickAction;

        [Reference] public ICodeEnhancer CodeEnhancer { get; }

        [Reference]
        private ILanguageService languageService { get; set; }

        public static async ValueTask<CodeRewriterQuickActionInstance> CreateAsync(
            IQuickAction quickAction,
            ICodeEnhancer codeEnhancer,
            CancellationToken cancellationToken)
        {
            var instance = new CodeRewriterQuickActionInstance(quickAction, codeEnhancer);
            await instance.WhenInitializedAsync(cancellationToken);
            return instance;
        }

        public IQuickAction QuickAction => this.quickAction;

        /// <summary>
        /// A fixed priority of zero, so every instance of this type ranks the same.
        /// </summary>
        public float Priority => 0;

        public string Caption => this.CodeEnhancer.Title;

        public string Description => this.quickAction.Description;

        /// <summary>
        /// Implemented explicitly, so these two members are reachable only through the interface:
        /// no dialog is shown, and the action is never disabled.
        /// </summary>
        bool IQuickActionInstance.HasDialog => false;

        bool IQuickActionInstance.IsEnabled => true;

        public async Task InvokeAsync(CancellationToken cancellationToken)
        {
            // The language service is used only after initialization has completed, even if the
            // instance was not built through CreateAsync.
            await this.WhenInitializedAsync(cancellationToken);
            await this.languageService.ApplyCodeRewritesAsync(new[] {this.CodeEnhancer}, cancellationToken);
        }

        public ValueTask<bool> IsPreviewSupportedAsync(CancellationToken cancellationToken)
        {
            return true.ToValueTask();
        }

        public ValueTask<IReadOnlyList<ICodeEnhancer>> GetCodeRewritersAsync(CancellationToken cancellationToken)
        {
            // The same single enhancer that InvokeAsync applies, so the preview matches what
            // invoking the action would do.
            return new[] {this.CodeEnhancer}.ToValueTask<IReadOnlyList<ICodeEnhancer>>();
        }
    }
}
