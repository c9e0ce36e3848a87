/*
 * Opens the general or licensing options pages and exposes a Win32 RegistryKey.
 */
using Microsoft.Win32;
using PostSharp.VisualStudio.Services.Locator;

namespace PostSharp.VisualStudio.Services.Configuration;

public interface IOptionsService : IAsyncInitializedService
{
    void ShowGeneralOptionsPage();

    void ShowLicensingOptionsPage();

    RegistryKey RegistryKey { get; }
}
