/*
 * Presents one configured license as a list of label/value rows, with commands to copy the license
 * string, unregister the license or acquire a server lease. A configuration is either a license
 * server URL or a local license. For a URL, the view reads the current lease. If there is no
 * lease, it asks the manager for one. A nested message sink gathers any messages from that request
 * into an error list, which AddItems then shows as an Error row. Remove and Acquire call the
 * parent's Update afterwards so the surrounding manager view can refresh.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using PostSharp.Extensibility;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Patterns.Xaml;
using PostSharp.Settings.Abstractions;
using PostSharp.Settings.Common;
using PostSharp.Settings.Profiling;
using PostSharp.Settings.Wizard;
using PostSharp.Settings.Wizard.Progress;

namespace PostSharp.Settings.Licensing;

[ThreadAffine]
internal class LicenseView
{
    /// <summary>
    /// Message texts written by NullMessageSink during lease requests. AddItems shows them only
    /// when no lease exists, and Acquire clears them before each retry.
    /// </summary>
    [Child] private AdvisableCollection<string> licenseErrors = new();
    [Reference] private readonly ILicenseConfiguration licenseConfiguration;
    /// <summary>
    /// Stays null for license server URLs and is set only in the local-license branch of the
    /// constructor.
    /// </summary>
    [Reference] private readonly ILicense? license;
    /// <summary>
    /// Its Update is called after Remove and Acquire change the configuration.
    /// </summary>
    [Reference] private readonly LicenseManagerView parent;
    /// <summary>
    /// Used only to find the window that owns the unregister wizard dialog.
    /// </summary>
    [Reference] private readonly DependencyObject parentControl;

    public LicenseView( ILicenseConfiguration licenseConfiguration, LicenseManagerView parent, DependencyObject parentControl )
    {
        this.licenseConfiguration = licenseConfiguration;
        this.parent = parent;
        this.parentControl = parentControl;

        // For a server URL without a lease, one request is made right away, passing true as the
        // third argument. Any messages land in licenseErrors before AddItems reads them, so this
        // step must come first.
        if ( licenseConfiguration.IsLicenseServerUrl )
        {
            this.Title = "License Server Subscription";

            if ( licenseConfiguration.LicenseLease == null )
            {
                licenseConfiguration.Manager.TryGetLease(
                    new NullMessageSink( this ),
                    licenseConfiguration,
                    true );
            }
        }
        else
        {
            this.license = this.licenseConfiguration.License;
            this.Title = this.license.Description;
            this.license = this.licenseConfiguration.License;
        }

        this.AddItems( licenseConfiguration );
        this.RemoveLinkVisibility = Visibility.Visible;
    }

    /// <summary>
    /// Clears Items and rebuilds them in display order: server rows first, then local license rows,
    /// then Product, which is added in every case. For example, a server URL with no lease and two
    /// collected messages yields URL, Error (both messages on separate lines) and Product.
    /// </summary>
    private void AddItems( ILicenseConfiguration licenseConfiguration )
    {
        this.Items.Clear();

        if ( licenseConfiguration.IsLicenseServerUrl )
        {
            this.AddItem( "URL", licenseConfiguration.LicenseString );

            if ( licenseConfiguration.LicenseLease != null )
            {
                // The "D" long-date pattern with the invariant culture gives the same text
                // whatever the user's locale.
                this.AddItem(
#pragma warning disable CA1305 // Intentional InvariantCulture
                    "Lease End", licenseConfiguration.LicenseLease.EndTime.ToString( "D", CultureInfo.InvariantCulture ) );
                this.AddItem( "Lease Auto Renew",
                    licenseConfiguration.LicenseLease.RenewTime.ToString( "D", CultureInfo.InvariantCulture ) );
#pragma warning restore CA1305
            }
            else
            {
                // An empty error list with no lease falls back to a "No Lease Acquired" row with
                // an empty value.
                if ( this.licenseErrors.Count > 0 )
                {
                    this.AddItem( "Error", string.Join( Environment.NewLine, this.licenseErrors ) );
                }
                else
                {
                    this.AddItem( "No Lease Acquired", "" );
                }
            }
        }

        if ( this.license != null )
        {
            // A LicenseId of 0 is treated as absent and gets no row.
            if ( this.license.LicenseId != 0 )
            {
                this.AddItem( "License ID", this.license.LicenseId.ToString() );
            }

            if ( !string.IsNullOrEmpty( this.license.Licensee ) )
            {
                this.AddItem( "Licensee", this.license.Licensee );
            }

            if ( this.license.ValidTo.HasValue )
            {
                this.AddItem( "License Expiration",
#pragma warning disable CA1305 // Intentional InvariantCulture
                    this.license.ValidTo.Value.ToString( "D", CultureInfo.InvariantCulture ) );
#pragma warning restore CA1305
            }
            else
            {
                // A missing ValidTo is shown as a perpetual license rather than omitted.
                this.AddItem( "License Expiration", "Never (perpetual license)" );
            }

            if ( this.license.SubscriptionEndDate.HasValue )
            {
                this.AddItem( "Maintenance Expiration",
#pragma warning disable CA1305 // Intentional InvariantCulture
                    this.license.SubscriptionEndDate.Value.ToString( "D", CultureInfo.InvariantCulture ) );
#pragma warning restore CA1305
            }
        }

        this.AddItem( "Product", this.licenseConfiguration.Source );
    }

    private void AddItem( string key, string value )
    {
        this.Items.Add( new KeyValuePair<string, string>( key, value ) );
    }

    [Command]
    public ICommand CopyCommand { get; private set; }

    /// <summary>
    /// Copies the raw license string. Exceptions go to Debugger.HandleException and are rethrown
    /// only when it returns false.
    /// </summary>
    private void Copy()
    {
        try
        {
            System.Windows.Forms.Clipboard.SetText( this.licenseConfiguration.LicenseString );
        }
        catch ( Exception ex )
        {
            if ( !Debugger.HandleException( ex ) )
                throw;
        }
    }

    public string? Title { get; private set; }

    public Visibility RemoveLinkVisibility { get; private set; }

    /// <summary>
    /// Hidden for server URLs and for licenses that carry a unique id. Because || short-circuits,
    /// license, which is null for URLs, is not read in the server case.
    /// </summary>
    public Visibility CopyLinkVisibility
    {
        get
        {
            if ( this.licenseConfiguration.IsLicenseServerUrl || this.license.LicenseUniqueId.HasValue )
            {
                return Visibility.Collapsed;
            }
            else
            {
                return Visibility.Visible;
            }
        }
    }

    /// <summary>
    /// Shown only for a server URL that currently has no lease.
    /// </summary>
    public Visibility AcquireLinkVisibility
    {
        get
        {
            if ( this.licenseConfiguration.IsLicenseServerUrl && this.licenseConfiguration.LicenseLease == null )
            {
                return Visibility.Visible;
            }
            else
            {
                return Visibility.Collapsed;
            }
        }
    }

    [Command]
    public ICommand RemoveCommand { get; private set; }

    [NoThreadMonitoring]
    private void Remove()
    {
        try
        {
            var ownerWindow = Window.GetWindow( this.parentControl );

            var wizardProcess = new ProgressProcess(
                new ProgressTaskCollection( new UnregisterLicenseTask( this.licenseConfiguration ) ) );

            var window = WizardWindowFactory.CreateWizardWindow( this.licenseConfiguration.Manager.Branding, wizardProcess );
            window.Title = "Unregister a license";
            window.Owner = ownerWindow;
            SettingsUIHooks.ShowDialog( window );
            this.parent.Update();
        }
        catch ( Exception ex )
        {
            if ( !Debugger.HandleException( ex ) )
                throw;
        }
    }

    /// <summary>
    /// The label/value rows the UI binds to. Each pair is held by reference, not as a child.
    /// </summary>
    [Child( ItemsRelationship = RelationshipKind.Reference )]
    public AdvisableCollection<KeyValuePair<string, string>> Items { get; } = new AdvisableCollection<KeyValuePair<string, string>>();

    /// <summary>
    /// Evaluation licenses get the test-tube icon and all others the key icon. The server check
    /// comes first, so license is never read when it is null.
    /// </summary>
    public string ImagePath
    {
        get
        {
            if ( this.licenseConfiguration.IsLicenseServerUrl )
            {
                return "/PostSharp.Settings.AbstractUI;component/Resources/key.png";
            }
            else if ( this.license.IsEvaluationLicense )
            {
                return "/PostSharp.Settings.AbstractUI;component/Resources/test-tube.png";
            }
            else
            {
                return "/PostSharp.Settings.AbstractUI;component/Resources/key.png";
            }
        }
    }

    public ImageSource FrameworkImage => this.licenseConfiguration.Manager.Branding.Logo;

    [Command]
    public ICommand AcquireCommand { get; private set; }

    /// <summary>
    /// Old errors are cleared first, so only messages from this attempt remain. Unlike the
    /// constructor, TryGetLease is called without the third argument.
    /// </summary>
    private void Acquire()
    {
        try
        {
            this.licenseErrors.Clear();
            this.licenseConfiguration.Manager.TryGetLease(
                new NullMessageSink( this ),
                this.licenseConfiguration );
            this.parent.Update();
        }
        catch ( Exception ex )
        {
            if ( !Debugger.HandleException( ex ) )
                throw;
        }
    }

    /// <summary>
    /// Keeps no messages of its own. Each Write appends the message text to the owning view's
    /// licenseErrors.
    /// </summary>
    [Immutable]
    private class NullMessageSink : IMessageSink
    {
        [Reference] private readonly LicenseView parent;

        public NullMessageSink( LicenseView parent )
        {
            this.parent = parent;
        }

        public void Write( Message message )
        {
            this.parent.licenseErrors.Add( message.MessageText );
        }
    }
}
