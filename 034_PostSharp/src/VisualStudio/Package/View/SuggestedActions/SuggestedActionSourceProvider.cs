/*
 * Gives Visual Studio's editor a quick-actions source for Roslyn-language buffers, built from the
 * buffer, the view and the global MEF composition service. Whether to offer any source is decided
 * once, at construction, from whether one particular package is installed.
 */
namespace PostSharp.VisualStudio.Package.View.SuggestedActions
{
  using System;
  using System.ComponentModel.Composition;
  using Microsoft.CodeAnalysis;
  using Microsoft.VisualStudio.ComponentModelHost;
  using Microsoft.VisualStudio.Language.Intellisense;
  using Microsoft.VisualStudio.Shell;
  using Microsoft.VisualStudio.Text;
  using Microsoft.VisualStudio.Text.Editor;
  using Microsoft.VisualStudio.Utilities;
  using PostSharp.CodeFabric.RoslynBridge.UsedByPackage;
  using PostSharp.VisualStudio.ReSharper.Proxy;
  using PostSharp.VisualStudio.Utils;

  [Export(typeof(ISuggestedActionsSourceProvider))]
  [ContentType("Roslyn Languages")]
  [Name("PostSharp Quick Actions")]
  [Order]
  [FreezableComponent]
  class SuggestedActionSourceProvider : ISuggestedActionsSourceProvider
  {
    /// <summary>
    /// Set once in the constructor and read on every source request.
    /// </summary>
    private readonly bool disabled;

    /// <summary>
    /// Lazy, so the service provider is resolved only when a source is first created.
    /// </summary>
    [Import][Reference]
    private Lazy<SVsServiceProvider> serviceProvider;

    [ImportingConstructor]
    public SuggestedActionSourceProvider( IIdeService ideService )
    {
            this.disabled = ideService.IsPackageInstalled(new Guid("fc8d0600-8f16-4a89-a49c-a4f6c38b216a"));
    }

    public ISuggestedActionsSource CreateSuggestedActionsSource( ITextView textView, ITextBuffer textBuffer )
    {
            // A null source means this provider adds no actions for the view.
            if (this.disabled)
                return null;

            // The composition service is looked up anew from the component model service on every
            // call.
            return new SuggestedActionSource(textBuffer, textView, ((IComponentModel)this.serviceProvider.Value.GetService(typeof(SComponentModel))).DefaultCompositionService);
    }
  }
}
