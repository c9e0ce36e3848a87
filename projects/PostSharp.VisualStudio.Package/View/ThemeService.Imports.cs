using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.VisualStudio.Services.Locator;

namespace PostSharp.VisualStudio.View
{
    // The theme service's import of the IDE's locale service ([VsImport], lost with the weaving), set before its
    // initialization, which reads the dialog font through it; the service starts its initialization once constructed,
    // as [AsyncInitializedObjectAspect] does, after its import.
    internal partial class ThemeService
    {
        public ThemeService()
        {
            _ = this.ImportThenInitializeAsync();
        }

        private async Task ImportThenInitializeAsync()
        {
            try
            {
                this.uiHostLocale = await IdeImports.VsAsync<IUIHostLocale>( typeof(SUIHostLocale) );
            }
            finally
            {
                this.BeginInitialize();
            }
        }
    }
}
