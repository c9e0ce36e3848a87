/*
 * Presents one registered license, or one license-server subscription, as a title, an icon path, a
 * list of key/value rows and link visibilities for a settings screen. The constructor picks the
 * title and, for a server URL that has no lease yet, requests one; any messages from that request
 * are collected in licenseErrors through NullMessageSink. AddItems then builds the rows from the
 * configuration, the lease and the license. The Remove and Acquire handlers let the user
 * unregister the entry or retry getting a lease.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using PostSharp.Extensibility;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Patterns.Xaml;
using PostSharp.Settings.Wizard;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.Sdk.Extensibility.Licensing;

namespace PostSharp.Settings.Licensing
{
  /// <summary>
  /// PostSharp's threading model enforces that members of a thread-affine object are accessed only
  /// from the thread that created it.
  /// </summary>
  [ThreadAffine]
  internal class LicenseView
  {
    public LicenseView( LicenseConfiguration licenseConfiguration, LicenseManagerView parent, DependencyObject parentControl )
    {
      this.licenseConfiguration = licenseConfiguration;
      this.parent = parent;
      this.parentControl = parentControl;

      // For a server URL, the license field stays null here and is set only in AddItems once a
      // lease exists.
      if (licenseConfiguration.IsLicenseServerUrl)
      {
        this.Title = "License Server Subscription";

        if (licenseConfiguration.LicenseLease == null)
        {
          // The sink routes every message from this request into licenseErrors, which AddItems
          // shows as an Error row when no lease is available.
          parent.LicenseManager.TryGetLease(new NullMessageSink(this), licenseConfiguration, true);
        }
      }
      else
      {
        this.license = this.licenseConfiguration.License;
        this.Title = this.license.GetProductName( false );

        string licenseTypeName = this.license.GetLicenseTypeName();
        if (licenseTypeName != null)
        {
          this.Title = this.Title + " (" + licenseTypeName + ")";
        }

        this.license = this.licenseConfiguration.License;
      }

      this.AddItems( licenseConfiguration );

      this.RemoveLinkVisibility = Visibility.Visible;
    }

    private void AddItems( LicenseConfiguration licenseConfiguration )
    {
      // Clearing first means a repeated call rebuilds the rows instead of appending a second copy.
      this.Items.Clear();

      if (licenseConfiguration.IsLicenseServerUrl)
      {
        this.AddItem("URL", licenseConfiguration.LicenseString);

        if (licenseConfiguration.LicenseLease != null)
        {
          this.AddItem("Lease End", licenseConfiguration.LicenseLease.EndTime.ToString("D", CultureInfo.InvariantCulture));
          this.AddItem("Lease Auto Renew", licenseConfiguration.LicenseLease.RenewTime.ToString("D", CultureInfo.InvariantCulture));

          // The lease carries its own serialized license, which replaces the field; if
          // deserialization yields null, the shared rows below are skipped.
          this.license = License.Deserialize( licenseConfiguration.LicenseLease.LicenseString );

          if (this.license != null)
          {
            this.AddItem("License Type", this.license.GetProductName( false ));
          }
        }
        else if (this.licenseErrors.Count > 0)
        {
          this.AddItem("Error", string.Join(Environment.NewLine, this.licenseErrors));
        }
        else
        {
          this.AddItem("No Lease Acquired", "");
        }
      }

      if (this.license != null)
      {
        // An ID of zero is treated as absent, so no row is added.
        if (this.license.LicenseId != 0)
        {
          this.AddItem("License ID", this.license.LicenseId.ToString());
        }

        if (this.license.MinPostSharpVersion != null)
        {
          this.AddItem( "Minimal PostSharp Version", string.Format( "{0}.{1}.{2}", this.license.MinPostSharpVersion.Major, this.license.MinPostSharpVersion.Minor, this.license.MinPostSharpVersion.Build ) );    
        }

        if (!string.IsNullOrEmpty( this.license.Licensee ))
        {
          this.AddItem( "Licensee", this.license.Licensee );
        }

        // A null ValidTo means the license never expires, which gets its own wording instead of an
        // empty date.
        if (this.license.ValidTo != null)
        {
          this.AddItem( "License Expiration", this.license.ValidTo.Value.ToString( "D", CultureInfo.InvariantCulture ) );    
        }
        else
        {
          this.AddItem( "License Expiration", "Never (perpetual license)" );
        }

        if (this.license.SubscriptionEndDate != null)
        {
          this.AddItem( "Maintenance Expiration", this.license.SubscriptionEndDate.Value.ToString( "D", CultureInfo.InvariantCulture ) );    
        }
      }

      // Any other source adds no hive row.
      switch (this.licenseConfiguration.Source)
      {
        case LicenseSource.CurrentUserRegistry:
          this.AddItem("Registry Hive", "Current User");
          break;

        case LicenseSource.AllUsersRegistry:
          this.AddItem("Registry Hive", "All Users");
          break;
      }
    }

    private void AddItem(string key, string value)
    {
      this.Items.Add(new KeyValuePair<string, string>(key, value));
    }

    [Child(ItemsRelationship = RelationshipKind.Child)]
    public AdvisableCollection<KeyValuePair<string, string>> Items { get; } =
      new AdvisableCollection<KeyValuePair<string, string>>();

    [Command]
    public ICommand CopyCommand { get; private set; }

    private void Copy()
    {
      // Clipboard errors are swallowed, so a failed copy leaves the UI unchanged with no message.
      try
      {
        Clipboard.SetText(this.licenseConfiguration.LicenseString);
      }
      catch ( Exception )
      {
      }
    }

    public string Title { get; private set; }

    public string ImagePath
    {
      get
      {
        // The server case is tested first because license may be null there; for the same reason,
        // the || in CopyLinkVisibility short-circuits before reading the license.
        if (this.licenseConfiguration.IsLicenseServerUrl)
        {
          return "..\\Resources\\key.png";
        }
        else if (this.license.LicenseType == LicenseType.Evaluation)
        {
          return "..\\Resources\\test-tube.png";
        }
        else
        {
          return  "..\\Resources\\key.png";    
        }
      }
    }

    public Visibility RemoveLinkVisibility { get; private set; }

    public Visibility CopyLinkVisibility
    {
      get
      {
        return this.licenseConfiguration.IsLicenseServerUrl || this.license.LicenseUniqueId != null ? Visibility.Visible : Visibility.Collapsed;
      }
    }

    public Visibility AcquireLinkVisibility
    {
      get
      {
        // The acquire link is offered only for a server entry that still has no lease.
        return this.licenseConfiguration.IsLicenseServerUrl && this.licenseConfiguration.LicenseLease == null ? Visibility.Visible : Visibility.Collapsed;
      }
    }

    [Command]
    public ICommand RemoveCommand { get; private set; }

    private void Remove()
    {
      // The hosting window becomes the wizard's owner, so the dialog opens modal over it.
      Window window = Window.GetWindow( this.parentControl );

      var wizard = new WizardWindow( new IWizardProcess[] { new ProgressProcess( new IProgressTask[] { new UnregisterLicenseTask( this.licenseConfiguration ) }, true, true ) } ) { Title = "Unregister a license", Owner = window };
      wizard.ShowDialog();
      // ShowDialog blocks until the wizard closes, so the parent reloads its list only after the
      // unregister task has finished.
      this.parent.Update();
    }

    [Command]
    public ICommand AcquireCommand { get; private set; }

    private void Acquire()
    {
      // Earlier messages are dropped so that errors from previous attempts do not pile up with the
      // new ones.
      this.licenseErrors.Clear();
      this.parent.LicenseManager.TryGetLease(new NullMessageSink(this), this.licenseConfiguration, false);
    }

    [Child]
    private AdvisableCollection<string> licenseErrors = new AdvisableCollection<string>();

    [Reference] private readonly LicenseConfiguration licenseConfiguration;

    [Reference]
    private License license;

    [Reference]
    private readonly LicenseManagerView parent;

    [Reference]
    private readonly DependencyObject parentControl;

    /// <summary>
    /// Despite its name, this sink keeps messages: it appends each message's text to the owning
    /// view's licenseErrors.
    /// </summary>
    [SuppressMessage( "Microsoft.Design", "CA1034:NestedTypesShouldNotBeVisible" )]
    [Immutable]
    private class NullMessageSink : IMessageSink
    {
      public NullMessageSink( LicenseView parent )
      {
        this.parent = parent;
      }

      public void Write(Message message)
      {
        this.parent.licenseErrors.Add( message.MessageText );
      }

      [Reference]
      private readonly LicenseView parent;
    }
  }
}
