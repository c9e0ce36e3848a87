/*
 * Adapts the SDK's SettingsLicenseManager to the ILicenseManager abstraction, holding one
 * underlying instance at a time. Construction and Reload drop the current instance and create a
 * fresh one that loads user licenses; Dispose only drops it. Underlying change notifications are
 * re-raised as Changed, and user licenses are wrapped in adapters tied to the single registration
 * manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PostSharp.Sdk.Extensibility.Licensing;
using PostSharp.Settings.Abstractions;

namespace PostSharp.Settings.PostSharpIL
{
  internal class PostSharpLicenseManager : ILicenseManager, IDisposable
  {
    private readonly PostSharpLicenseRegistrationManager _registrationManager;

    internal PostSharpSettingsServices Settings { get; }

    ISettingsServices ILicenseManager.Settings => Settings;

    internal SettingsLicenseManager? UnderlyingManager { get; private set; }

    public event EventHandler<EventArgs>? Changed;

    public PostSharpLicenseManager(PostSharpSettingsServices settings)
    {
      this.Settings = settings;
      // This one registration manager is both the only entry in RegistrationManagers and the one
      // passed to every license adapter.
      this._registrationManager = new PostSharpLicenseRegistrationManager(this);

      this.RegistrationManagers = new[] { this._registrationManager };

      this.InitializeUnderlyingManager();
    }

    private void InitializeUnderlyingManager()
    {
      // Unsubscribing and disposing the old instance first keeps it from raising Changed after it
      // is replaced.
      this.UninitializeUnderlyingManager();
      this.UnderlyingManager = new SettingsLicenseManager( true );
      this.UnderlyingManager.Changed += this.OnUnderlyingManagerChanged;
      this.UnderlyingManager.LoadUserLicenses();
    }

    private void UninitializeUnderlyingManager()
    {
      if ( this.UnderlyingManager != null )
      {
        this.UnderlyingManager.Changed -= this.OnUnderlyingManagerChanged;
        this.UnderlyingManager.Dispose();
        this.UnderlyingManager = null;
      }
    }

    private void OnUnderlyingManagerChanged( object? sender, EventArgs e )
    {
      // The original sender is kept, but the event args are always replaced with EventArgs.Empty.
      this.Changed?.Invoke( sender, EventArgs.Empty );
    }

    public IEnumerable<ILicenseConfiguration> UserLicenses
    {
      get
      {
        if ( this.UnderlyingManager == null )
        {
          // UnderlyingManager is null only after Dispose, since construction and Reload set it.
          throw new ObjectDisposedException( nameof( PostSharpLicenseManager ) );
        }

        // Select is lazy, so each enumeration creates new adapters.
        return this.UnderlyingManager.UserLicenses.Select( ( LicenseConfiguration l ) => new LicenseConfigurationAdapter( this._registrationManager, l ) );
      }
    }

    public IEnumerable<ILicenseRegistrationManager> RegistrationManagers { get; }

    public void Reload()
    {
      this.InitializeUnderlyingManager();
    }

    public void Dispose()
    {
      this.UninitializeUnderlyingManager();
    }
  }
}
