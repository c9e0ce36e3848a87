/*
 * Builds the view model behind a license management screen. It turns the license manager's user
 * licenses into LicenseView items with a count-based introduction line, and turns each
 * registration manager into an ActionView that opens a registration wizard. Update rebuilds both
 * collections after the wizard dialog closes and whenever the license manager raises Changed. The
 * two warning flags are read from user settings on each Update and written back only by
 * SaveSettings. The runtime constructor subscribes to Changed and Dispose unsubscribes, so the
 * subscription lasts until Dispose is called.
 */
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Abstractions;
using PostSharp.Settings.Profiling;
using PostSharp.Settings.Utilities;
using PostSharp.Settings.Wizard;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Interop;

namespace PostSharp.Settings.Licensing;

/// <summary>
/// Property changes are made observable and access is tied to the owning thread; the explicit
/// Dispatcher property at the end supplies the WPF dispatcher for that.
/// </summary>
[NotifyPropertyChanged]
[ThreadAffine]
internal class LicenseManagerView : IDispatcherObject, IDisposable
{
    [Reference]
    private readonly DependencyObject _parentControl;
    [Reference]
    private readonly ILicenseManager _licenseManager;
    private readonly LicenseRegistrationProcessCustomizations customizations;

    public string? IntroductionText
    {
        get;
        private set
        {
            field = value;
        }
    }

    /// <summary>
    /// Update replaces this collection with a new instance each time rather than clearing and
    /// refilling it.
    /// </summary>
    [Child]
    public AdvisableCollection<LicenseView>? Licenses
    {
        get;

        private set
        {
            field = value;
        }
    }

    /// <summary>
    /// Nullable so that SaveSettings writes back only a value that is set; null leaves the stored
    /// setting untouched.
    /// </summary>
    public bool? WarnAboutSubscriptionExpiration
    {
        get;
        set;
    }

    public bool? WarnAboutLicenseExpiration
    {
        get;
        set;
    }

    [Child]
    public AdvisableCollection<ActionView>? Actions
    {
        get;
        set
        {
            field = value;
        }
    }

    [SafeForDependencyAnalysis]
    public IUserSettings Settings
    {
        get
        {
            return SettingsServices.Instance.UserSettings;
        }
    }

    /// <summary>
    /// Designer-only constructor: outside design mode it throws instead of building the view.
    /// </summary>
    public LicenseManagerView()
    {
        if (!DesignerProperties.GetIsInDesignMode(new DependencyObject()))
        {
            throw new InvalidOperationException("Executing design-time-only constructor of LicenseManagerView in run-time.");
        }

        Update(false);
    }

    public LicenseManagerView(DependencyObject parentControl, LicenseRegistrationProcessCustomizations customizations)
    {
        _parentControl = parentControl;
        this.customizations = customizations;
        _licenseManager = SettingsServices.Instance.LicenseManager;
        _licenseManager.Changed += OnLicenseManagerChanged;
    }

    /// <summary>
    /// With reload false the manager's current licenses are read without calling Reload first.
    /// </summary>
    public void Update(bool reload = true)
    {
        if (reload)
        {
            _licenseManager.Reload();
        }

        // Get custom views for license objects.
        AdvisableCollection<LicenseView> licenses = new AdvisableCollection<LicenseView>();
        foreach (var lv in _licenseManager.UserLicenses.Select(license => new LicenseView(license, this, _parentControl)))
        {
            licenses.Add(lv);
        }

        Licenses = licenses;

        // Worked example: zero licenses gives the not-registered message, one gives the singular
        // text, and three gives "You have 3 licenses:".
        if (Licenses.Count == 0)
        {
            IntroductionText = "You haven't registered any license key.";
        }
        else if (Licenses.Count == 1)
        {
            IntroductionText = "You have 1 license:";
        }
        else
        {
            IntroductionText = $"You have {Licenses.Count} licenses:";
        }

        // Grab actions available to this user.
        Actions = new AdvisableCollection<ActionView>();
        // Each registration manager yields one action bound to RegisterLicense, titled with that
        // manager's product family name.
        foreach (var registrationManager in _licenseManager.RegistrationManagers)
        {
            Actions.Add(new ActionView(
                RegisterLicense,
                registrationManager,
                $"Add a {registrationManager.Resources.ProductFamilyName} license"));
        }

        // Refreshing first makes both flags mirror the stored settings, which replaces any unsaved
        // edits to them.
        SettingsServices.Instance.UserSettings.Refresh();
        this.WarnAboutSubscriptionExpiration = SettingsServices.Instance.UserSettings.WarnAboutSubscriptionExpiration;
        this.WarnAboutLicenseExpiration = SettingsServices.Instance.UserSettings.WarnAboutLicenseExpiration;
    }

    private static bool ShouldSuggestUltimateEdition(ILicenseConfiguration license)
    {
        if (license.IsLicenseServerUrl)
        {
            return true;
        }

        return license.License.IsHighestProductEdition;
    }

    private void CheckoutLicense(ActionView view)
    {
        WebBrowser.OpenUrl(view.LicenseManager.Resources.PurchaseWebLink, "options", null);
    }

    private void SetWindowOwner(Window window)
    {
        // We get the main window of the current process because the main window of the UI library is undefined.
        // On the other hand, the main window of the current process is defined by patches to AdditionalStartUpWork.

        // We catch exceptions around the call of Process.MainWindowHandle because a security exception can happen between the UI 
        // process of PostSharp Explorer and the main UI process, and in this case, we fallback to the UI library.
        var hWnd = IntPtr.Zero;
        try
        {
            hWnd = Process.GetCurrentProcess().MainWindowHandle;
        }
        catch
        {
        }

        // Falls back to the parent control's window when the process has no main window handle or
        // the lookup threw.
        if (hWnd == IntPtr.Zero)
        {
            hWnd = new WindowInteropHelper(Window.GetWindow(this._parentControl)).Handle;
        }

        // Setting the native owner ties the wizard window to that window, which may belong to
        // another UI framework.
        new WindowInteropHelper(window).Owner = hWnd;

    }

    private LicenseView CreateLicenseView(ILicenseConfiguration license)
    {
        return new LicenseView(license, this, this._parentControl);
    }

    [NoThreadMonitoring]
    private void RegisterLicense(ActionView view)
    {
        var window = WizardWindowFactory.CreateWizardWindow(
            view.LicenseManager.Branding,
            new LicenseProcess(view.LicenseManager, this.customizations, true));

        window.Title = view.Title;
        SetWindowOwner(window);
        // ShowDialog returns only after the wizard closes; the Update that follows reloads the
        // licenses so a newly registered one appears.
        SettingsUIHooks.ShowDialog(window);

        this.Update();
    }

    /// <summary>
    /// The event is dispatched to the UI thread before Update runs, since Update replaces bound
    /// collections.
    /// </summary>
    [Dispatched]
    private void OnLicenseManagerChanged(object? sender, EventArgs e)
    {
        this.Update(true);
    }

    /// <summary>
    /// Only flags holding a value are copied into user settings; null flags are skipped.
    /// </summary>
    public void SaveSettings()
    {
        if (WarnAboutSubscriptionExpiration.HasValue)
        {
            SettingsServices.Instance.UserSettings.WarnAboutSubscriptionExpiration = this.WarnAboutSubscriptionExpiration.Value;
        }

        if (this.WarnAboutLicenseExpiration.HasValue)
        {
            SettingsServices.Instance.UserSettings.WarnAboutLicenseExpiration = this.WarnAboutLicenseExpiration.Value;
        }

    }

    /// <summary>
    /// Detaching the handler stops the license manager from keeping this view alive and calling
    /// Update on it.
    /// </summary>
    public void Dispose()
    {
        this._licenseManager.Changed -= OnLicenseManagerChanged;
    }

    [SafeForDependencyAnalysis]
    IDispatcher IDispatcherObject.Dispatcher
    {
        get
        {
            return SettingsUIHooks.GetWpfDispatcher();
        }
    }
}
