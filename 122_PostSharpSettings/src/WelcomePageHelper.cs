/*
 * Opens the given URL in a browser at most once, as tracked by flags in the user settings.
 */
namespace PostSharp.Settings;

internal static class WelcomePageHelper
{
    public static void OpenWelcomePageAfterFirstActivation(string url)
    {
        TraceUtility.TraceInformation("Attempting to open welcome page after first activation.");

        // Open welcome page only once.

        if (Sdk.User.UserSettings.NuGetWelcomePageDisplayed ||
            Sdk.User.UserSettings.VsxWelcomePageDisplayed)
        {
            TraceUtility.TraceInformation("Welcome page not opened as it has already been opened before.");
            return;
        }

        Utilities.WebBrowser.OpenUrl(url, null);
        // Only the NuGet flag is set here, but either flag being set blocks later openings.
        Sdk.User.UserSettings.NuGetWelcomePageDisplayed = true;
    }
}
