/*
 * Pairs a caller-supplied callback with a title and a license registration manager for a bindable
 * command; invoking Action hands the whole view to that callback.
 */
using System;
using System.Windows.Input;
using PostSharp.Patterns.Threading;
using PostSharp.Patterns.Xaml;
using PostSharp.Settings.Abstractions;

namespace PostSharp.Settings.Licensing
{
  [Immutable]
    internal class ActionView
    {
        readonly Action<ActionView> _action;

        public ActionView(Action<ActionView> action, ILicenseRegistrationManager licenseManager, string title)
        {
            _action = action;
            this.LicenseManager = licenseManager;
            this.Title = title;
        }

        public ILicenseRegistrationManager LicenseManager { get; }

        public string Title { get; set; }

        [Command] public ICommand ActionCommand { get; private set; }


        public void Action()
        {
            // The callback receives this instance, so it can read Title and LicenseManager without
            // capturing them itself.
            this._action(this);
        }


    }
}
