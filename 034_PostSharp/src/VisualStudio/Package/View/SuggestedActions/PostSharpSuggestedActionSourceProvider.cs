/*
 * Supplies PostSharp quick actions to the editor for Roslyn-language buffers. The constructor
 * decides once whether the provider is disabled. Each CreateSuggestedActionsSource call then
 * returns null, or builds a SuggestedActionSource over the buffer, the view and the IDE's default
 * composition service.
 */
using System;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Tracing;

namespace PostSharp.VisualStudio.Package.View.SuggestedActions
{
    [ImmutableAttribute]
    [Export(typeof(ISuggestedActionsSourceProvider))]
    [Name("PostSharp Quick Actions")]
    [ContentType("Roslyn Languages")]
    [Order]
    internal class PostSharpSuggestedActionSourceProvider : ISuggestedActionsSourceProvider
    {
        /// <summary>
        /// Set once in the constructor and never re-evaluated, so initialization that finishes
        /// later does not enable a provider that was created too early.
        /// </summary>
        private readonly bool disabled;   
        
        [Reference]
        private readonly Lazy<SVsServiceProvider> serviceProvider;

        [ImportingConstructor]
        public PostSharpSuggestedActionSourceProvider(IIdeService ideService, Lazy<SVsServiceProvider> serviceProvider)
        {
            this.serviceProvider = serviceProvider;
            this.disabled = ideService.IsPackageInstalled(new Guid("fc8d0600-8f16-4a89-a49c-a4f6c38b216a")) || !VsPackageInitializationHandler.FullyInitialized;
        }
        
        public ISuggestedActionsSource CreateSuggestedActionsSource(ITextView textView, ITextBuffer textBuffer)
        {

            try
            {
                if (this.disabled)
                    return null;

                // The lazy service provider is resolved here, and only when the provider is
                // enabled.
                var componentModel = (IComponentModel)this.serviceProvider.Value.GetService(typeof(SComponentModel));
                return new SuggestedActionSource( textBuffer, textView, componentModel.DefaultCompositionService);
            }
            catch (Exception ex)
            {
                TraceSources.Default.Error?.Write(ex);
                // Rethrown after logging, so callers still see the original failure.
                throw;
            }
            
        }
    }
}
