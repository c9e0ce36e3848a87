using System.Threading;
using System.Threading.Tasks;
using EnvDTE;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Services.Locator;

namespace PostSharp.VisualStudio.Services.QuickInfo
{
    // The services the tooltip's content provider imports (lost with the weaving), taken in a constructor as the
    // parsing service takes its own. The locator creates it without arguments: the package's own services are then the
    // package's service repository's, and the IDE's shell and automation object ([VsImport]) are set at its
    // initialization, as the import aspect sets them before the initialization completes.
    internal partial class QuickInfoContentProvider
    {
        public QuickInfoContentProvider()
            : this( (IGoToDeclarationService) OwnServiceRepository.RunTimeInstance.GetService( typeof(IGoToDeclarationService) ),
                    (ILanguageService) OwnServiceRepository.RunTimeInstance.GetService( typeof(ILanguageService) ),
                    (IEditorOptions) OwnServiceRepository.RunTimeInstance.GetService( typeof(IEditorOptions) ), null, null )
        {
            // What [AsyncInitializedObjectAspect] does once the instance is constructed.
            this.BeginInitialize();
        }

        protected override async Task InitializeAsync( CancellationToken cancellationToken )
        {
            this.shell2 = await IdeImports.VsAsync<IVsUIShell2>( typeof(SVsUIShell) );
            this.dte = await IdeImports.VsAsync<DTE>( typeof(SDTE) );
        }

        public QuickInfoContentProvider( IGoToDeclarationService codeLocationService, ILanguageService languageService, IEditorOptions editorOptions,
                                         IVsUIShell2 shell2, DTE dte )
        {
            this.codeLocationService = codeLocationService;
            this.languageService = languageService;
            this.editorOptions = editorOptions;
            this.shell2 = shell2;
            this.dte = dte;
        }
    }
}
