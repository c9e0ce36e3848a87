using System.Threading;
using System.Threading.Tasks;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Services.Locator;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    // The source form of 034's CodeTransformationProgressTask, whose only copy is the weaver's output (left out):
    // the step that applies a code enhancer to the solution through the language service. The weaver's output
    // imports the language service through the locator's import aspect, which takes it from the package's service
    // repository; unwoven, the step takes it from there itself.
    [Immutable]
    internal sealed class CodeTransformationProgressTask : IProgressTask
    {
        public CodeTransformationProgressTask( ICodeEnhancer enhancer )
        {
            this.Enhancer = enhancer;
        }

        [Reference]
        public ICodeEnhancer Enhancer { get; }

        public string Caption => this.Enhancer.Title;

        public bool IsLongRunning => false;

        public async Task ExecuteAsync( IProgressTaskObserver observer, CancellationToken cancellationToken )
        {
            var languageService = (ILanguageService) await OwnServiceRepository.RunTimeInstance.GetServiceAsync( typeof(ILanguageService) );

            await languageService.ApplyCodeRewritesAsync( new ICodeEnhancer[] { this.Enhancer }, cancellationToken );
        }
    }
}
