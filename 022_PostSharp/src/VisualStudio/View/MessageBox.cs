/*
 * Shows modal message boxes through the Visual Studio shell, with an information or warning icon
 * chosen by the public method called. When no global service provider is available, the message is
 * only written as a trace warning and the user sees nothing.
 */
using PostSharp.Settings;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace PostSharp.VisualStudio.View
{
    public static class MessageBox
    {
        private static void Show(string message, string title, OLEMSGICON icon )
        {
            var serviceProvider = ServiceProvider.GlobalProvider;
            if ( serviceProvider == null )
            {
                // The icon, text and title all go into the trace so the lost message can still be
                // found.
                TraceUtility.TraceWarning($"Global service provider is not available to show {icon} message \"{message}\" with title \"{title}\"." );
                return;
            }

            // Only an OK button is offered, and it is the default.
            VsShellUtilities.ShowMessageBox(
                serviceProvider, 
                message, 
                title,
                icon,
                OLEMSGBUTTON.OLEMSGBUTTON_OK,
                OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST );
        }

        public static void ShowInfo(string message, string title)
        {
            Show(message, title, OLEMSGICON.OLEMSGICON_INFO);
        }

        public static void ShowWarnign(string message, string title)
        {
            Show(message, title, OLEMSGICON.OLEMSGICON_WARNING);
        }

    }
}
