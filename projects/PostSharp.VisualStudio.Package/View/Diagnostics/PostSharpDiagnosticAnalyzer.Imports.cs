using System.Linq;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.Locator;
using PostSharp.VisualStudio.Services.QuickAction;

namespace PostSharp.VisualStudio.View.Diagnostics
{
    // The analyzer's imports, which the locator's aspects set once woven: created by the IDE's Roslyn host, it takes the
    // catalogue's rules and the filter evaluator from the package's service repository, references to its context
    // factory and editor options, and the IDE's Roslyn workspace.
    public partial class PostSharpDiagnosticAnalyzer
    {
        private void ImportServices()
        {
            var repository = OwnServiceRepository.RunTimeInstance;
            this.quickActionRules = repository.GetServices( typeof(IQuickActionRule) ).Cast<IQuickActionRule>().ToList();
            this.filterEvaluator = (RoslynQuickActionFilterEvaluator) repository.GetService( typeof(RoslynQuickActionFilterEvaluator) );
            this.contextFactory = AsyncRef<RoslynContextFactory>.Service<RoslynContextFactory>();
            this.editorOptions = AsyncRef<IEditorOptions>.Service<IEditorOptions>();
            this.workspace = new AsyncRef<Microsoft.VisualStudio.LanguageServices.VisualStudioWorkspace>(
                IdeImports.MefAsync<Microsoft.VisualStudio.LanguageServices.VisualStudioWorkspace>(), false );
        }
    }
}
