using PostSharp.VisualStudio.Services.Locator;
using PostSharp.VisualStudio.Services.QuickAction.Actions.Diagnostics;

namespace PostSharp.VisualStudio.View.Dialogs.Diagnostics
{
    // The process's import (lost with the weaving): the logging profile repository, from the package's service
    // repository, which the process reads the profiles of its project or solution from.
    public sealed partial class LogWizardProcess
    {
        private void ImportServices()
        {
            this.loggingProfileRepository = (ILoggingProfileRepository) OwnServiceRepository.RunTimeInstance.GetService( typeof(ILoggingProfileRepository) );
        }
    }
}
