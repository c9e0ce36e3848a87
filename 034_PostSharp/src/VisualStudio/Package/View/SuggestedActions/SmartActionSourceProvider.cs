/*
 * Gives the editor a suggested-actions source for Roslyn-language buffers unless a package with a
 * given GUID is installed. The package check runs once, in the constructor. Each later request
 * resolves the component model and passes its composition service to a new SuggestedActionSource.
 */
#region

using System;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;

#endregion

namespace PostSharp.VisualStudio.Package.View.SuggestedActions
{
    [Export(typeof(ISuggestedActionsSourceProvider))]
    [Name("PostSharp Quick Actions")]
    [ContentType("Roslyn Languages")]
    [Order]
    internal class SmartActionSourceProvider : ISuggestedActionsSourceProvider
    {
        private readonly bool disabled;

        [Import]
        private Lazy<SVsServiceProvider> serviceProvider;

        [ImportingConstructor]
        public SmartActionSourceProvider(IIdeService ideService)
        {
            // The result is fixed for this instance's lifetime, so installing the package later
            // does not disable an existing provider.
            this.disabled = ideService.IsPackageInstalled(new Guid("fc8d0600-8f16-4a89-a49c-a4f6c38b216a"));
        }

        public ISuggestedActionsSource CreateSuggestedActionsSource(ITextView textView, ITextBuffer textBuffer)
        {
            // Returning null gives this view no source from this provider.
            if (this.disabled)
                return null;

            // The Lazy import means the service provider is only resolved on the first request
            // that is not disabled.
            var componentModel =
                (IComponentModel) this.serviceProvider.Value.GetService(typeof (SComponentModel));

            return new SuggestedActionSource(textBuffer, textView, componentModel.DefaultCompositionService);
        }
    }
}
