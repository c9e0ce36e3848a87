using PostSharp.VisualStudio.Services.Locator;
using PostSharp.VisualStudio.View;

namespace PostSharp.VisualStudio.Package.View
{
    // The manager's import of the package's theme service (lost with the weaving): a reference that completes when the
    // package's service repository gives it.
    public partial class ToolWindowManager
    {
        public ToolWindowManager()
        {
            this.themeService = AsyncRef<IThemeService>.Service<IThemeService>();
        }
    }
}
