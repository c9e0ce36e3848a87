using EnvDTE;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.Language;

namespace PostSharp.VisualStudio.Services.QuickInfo
{
    // The services the tooltip's content provider imports (lost with the weaving), taken in a constructor as the
    // parsing service takes its own; the locator keeps creating it without arguments.
    internal partial class QuickInfoContentProvider
    {
        public QuickInfoContentProvider()
        {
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
