/*
 * Keeps named visibility strings as values in a registry subkey under the options service's key,
 * opening or creating that subkey at construction. Under the ReaderWriterSynchronized threading
 * model, GetVisibility runs under a reader lock, while SetVisibility, Clear and Dispose run under
 * a writer lock. Dispose releases the subkey.
 */
#region

using System;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Configuration;
using Microsoft.Win32;

#endregion

namespace PostSharp.VisualStudio.Services
{
  [ReaderWriterSynchronized]
  internal class VisibilityManager
  {
     
    public VisibilityManager( IOptionsService optionsService, string registryKeyName )
    {
      // The subkey is opened writable; CreateSubKey is used only when OpenSubKey returns null.
      this.registryKey = optionsService.RegistryKey.OpenSubKey( registryKeyName, true ) ??
                  optionsService.RegistryKey.CreateSubKey( registryKeyName );

    }

    [Reader]
    public string GetVisibility( string registryKeyName )
    {
      if ( this.registryKey != null )
      {
        return this.registryKey.GetValue( registryKeyName, null ) as string;

      }
      else
      {
        return null;
      }
    }

    [Writer]
    public void SetVisibility( string registryKeyName, string visibility )
    {
      // Equals is called on visibility, so it must be non-null; an unchanged value is not
      // rewritten.
      if ( visibility.Equals( this.GetVisibility( registryKeyName ) ) )
      {
        return;
      }

      if ( this.registryKey != null )
        this.registryKey.SetValue( registryKeyName, visibility );
    }
        
    [Writer]
    public void Clear()
    {
      // Deletes every value name under the subkey.
      foreach ( string settingName in this.registryKey.GetValueNames() )
      {
        this.registryKey.DeleteValue( settingName );
      }
    }

    [Reference]
    private RegistryKey registryKey;

    [Writer]
    public void Dispose()
    {
      if ( this.registryKey != null )
        this.registryKey.Dispose();
    }
  }
}
