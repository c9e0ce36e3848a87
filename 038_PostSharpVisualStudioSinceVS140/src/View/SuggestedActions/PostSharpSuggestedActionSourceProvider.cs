/*
 * Exports to Visual Studio's editor, via MEF, a provider of quick-action sources for
 * Roslyn-language buffers, unless a particular package was installed when the provider was built.
 * The constructor stores lazy service handles and sets the disabled flag once. Each source request
 * then either returns null or builds a SuggestedActionSource from the buffer, view, composition
 * service and options.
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
using PostSharp.VisualStudio.Services.Configuration;

namespace PostSharp.VisualStudio.SinceVS140.View.SuggestedActions
{
    [Export( typeof(ISuggestedActionsSourceProvider) )]
    [Immutable]
    [Name( "PostSharp Quick Actions" )]
    [ContentType( "Roslyn Languages" )]
    [Order]
    internal class PostSharpSuggestedActionSourceProvider : ISuggestedActionsSourceProvider
    {
        /// <summary>
        /// Fixed in the constructor; while true, every source request returns null.
        /// </summary>
        private readonly bool disabled;
        [Reference]
        private readonly Lazy<SVsServiceProvider> serviceProvider;
        [Reference]
        private readonly Lazy<IOptionsService> options;

        public ISuggestedActionsSource CreateSuggestedActionsSource(
            ITextView textView,
            ITextBuffer textBuffer )
        {
            if (this.disabled )
            {
                return null;
            }

            // The lazy service provider is first resolved here; the cast assumes SComponentModel
            // yields an IComponentModel.
            return new SuggestedActionSource(
                textBuffer,
                textView,
                ((IComponentModel) serviceProvider.Value.GetService( typeof(SComponentModel) )).DefaultCompositionService,
                this.options);
        }

        [ImportingConstructor]
        protected PostSharpSuggestedActionSourceProvider(
            IIdeService ideService,
            Lazy<SVsServiceProvider> serviceProvider,
            Lazy<IOptionsService> options )
        {
            this.serviceProvider = serviceProvider;
            this.options = options;

            // The package is identified by a fixed GUID and checked only once, at construction.
            this.disabled = ideService.IsPackageInstalled( new Guid( "fc8d0600-8f16-4a89-a49c-a4f6c38b216a" ) );
        }
    }
}
