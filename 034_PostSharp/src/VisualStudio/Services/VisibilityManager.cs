/*
 * Keeps visibility strings as named values under one registry subkey of the options service's
 * registry key. CreateAsync builds the manager and returns it only after InitializeAsync has
 * opened or created that subkey. Reads take the shared reader lock, and writes, clearing and
 * disposal take the writer lock.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Configuration;

namespace PostSharp.VisualStudio.Services;

[ReaderWriterSynchronized]
internal partial class VisibilityManager : AsyncInitializedObject
{
    private readonly string registryKeyName;
    [Reference] private RegistryKey? registryKey = null!;

    [Reference] private IOptionsService optionsService = null!;

    public static async ValueTask<VisibilityManager> CreateAsync( string registryKeyName, CancellationToken cancellationToken )
    {
        var manager = new VisibilityManager(registryKeyName);
        // Waiting here means callers get a manager whose registryKey has already been set.
        await manager.WhenInitializedAsync(cancellationToken);

        return manager;
    }

    protected override Task InitializeAsync(CancellationToken cancellationToken)
    {
        // The subkey is opened writable so SetValue and DeleteValue can work, and it is created
        // when it does not exist yet.
        this.registryKey = this.optionsService.RegistryKey.OpenSubKey(this.registryKeyName, true) ??
                           this.optionsService.RegistryKey.CreateSubKey(this.registryKeyName);

        return Task.CompletedTask;
    }

    [Reader]
    public string? GetVisibility( string registryKeyName )
    {
        // A missing value, or one that is not a string, gives null.
        var visibility = this.registryKey?.GetValue(registryKeyName) as string;

        return visibility;
    }

    [Writer]
    public void SetVisibility( string registryKeyName, string visibility )
    {
        // A write is skipped when the stored value already matches; a missing value gives null,
        // which never equals the string, so it is written.
        if ( visibility.Equals(this.GetVisibility(registryKeyName)) )
        {
            return;
        }

        this.registryKey?.SetValue(registryKeyName, visibility);
    }

    [Writer]
    public void Clear()
    {
        // This deletes every value but keeps the subkey itself.
        foreach ( var valueName in this.registryKey.GetValueNames() )
        {
            this.registryKey.DeleteValue(valueName);
        }
    }

    [Writer]
    protected override void Dispose( bool disposing )
    {
        this.registryKey?.Dispose();
    }
}
