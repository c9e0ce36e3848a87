/*
 * A single, lazily created view model for a license settings screen, listing the user's registered
 * licenses plus a set of actions. Update rebuilds every exposed property from a freshly loaded
 * SharedUserLicenseManager and subscribes to that manager's Changed event, so later changes
 * trigger another rebuild. The action handlers either open a browser page or show a modal wizard,
 * then call Update so the lists match whatever the wizard changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Sdk.Extensibility.Licensing;
using PostSharp.Sdk.Extensibility.Licensing.Helpers;
using PostSharp.Settings.Wizard;
using System.Windows.Interop;

namespace PostSharp.Settings.Licensing
{
    [NotifyPropertyChanged]
    [ThreadAffine]
    public class LicenseManagerView
    {
        /// <summary>
        /// Lazy defers the constructor, and with it the first license load, until the first
        /// GetInstance call.
        /// </summary>
        private static readonly Lazy<LicenseManagerView> instance = new Lazy<LicenseManagerView>(() => new LicenseManagerView());


        private LicenseManagerView()
        {
            this.Update();
        }

        public static LicenseManagerView GetInstance()
        {
            return instance.Value;
        }

        public string IntroductionText { get; private set; }

        [Reference]
        public SharedUserLicenseManager LicenseManager { get; private set; }

        [Child]
        public AdvisableCollection<LicenseView> Licenses { get; private set; }

        [Child]
        public AdvisableCollection<ActionView> Actions { get; private set; }

        public Visibility RegisterExpressVisibility { get; private set; }




        public void Update()
        {

            // Detaching from the old manager first keeps a discarded manager from triggering
            // Update again; on the constructor's call it is still null.
            if (this.LicenseManager != null)
            {
                this.LicenseManager.Changed -= OnLicenseManagerChanged;
            }



            this.LicenseManager = new SharedUserLicenseManager();
            this.LicenseManager.LoadUserLicenses();

            


            // Anonymous core licenses are left out of the list and the count, yet they still take
            // part in the Ultimate and Express checks below, which read UserLicenses directly.
            // With three remaining licenses the text reads "You have 3 licenses:".
            this.Licenses = new AdvisableCollection<LicenseView>();
            this.Licenses.AddRange(

                this.LicenseManager.UserLicenses
                .Where(license =>  !(license.License is CoreLicense coreLicense && coreLicense.LicenseType == LicenseType.Anonymous))
                .Select(license => new LicenseView(license, this))
                
                );


            if (this.Licenses.Count == 0)
                this.IntroductionText = "You haven't registered any license key.";
            else if (this.Licenses.Count == 1)
                this.IntroductionText = "You have 1 license:";
            else
                this.IntroductionText = $"You have {this.Licenses.Count} licenses:";



            this.Actions = new AdvisableCollection<ActionView>();

            // The trial action appears only when no license qualifies as Ultimate and the
            // evaluation has not expired; All is true for an empty list, so a user with no
            // licenses gets the offer unless the evaluation expired.
            if (this.LicenseManager.UserLicenses.All(l => !IsUltimateLicense(l)) && LicenseRegistrationHelper.GetEvaluationPeriodStatus() != EvaluationPeriodLicenseStatus.Expired)
                this.Actions.Add(new ActionView("Try PostSharp Ultimate", this.OpenEvaluation));

            this.Actions.Add(new ActionView("Register a license", this.RegisterLicense));
            this.Actions.Add(new ActionView("Purchase a license", this.CheckoutLicense));

            // The Express registration option stays visible until some license is a Starter one.
            this.RegisterExpressVisibility = !this.LicenseManager.UserLicenses.Any(IsExpressLicense) ? Visibility.Visible : Visibility.Collapsed;

            this.LicenseManager.Changed += OnLicenseManagerChanged;
        }

        private static bool IsUltimateLicense(LicenseConfiguration license)
        {
            // A license server entry counts as Ultimate without its License being inspected, while
            // IsExpressLicense rejects it the same way.
            if (license.IsLicenseServerUrl)
                return true;

            if (license.License.Product == LicensedProduct.PostSharp30)
            {
                // Only these four types of the PostSharp30 product qualify; any other type or
                // product falls through to false.
                switch ((LicenseType)license.License.LicenseType)
                {
                    case LicenseType.Developer:
                    case LicenseType.Team:
                    case LicenseType.Enterprise:
                    case LicenseType.Academic:
                        return true;


                }

            }

            return false;
        }

        private static bool IsExpressLicense(LicenseConfiguration license)
        {
            if (license.IsLicenseServerUrl)
                return false;

            if (license.License.Product == LicensedProduct.PostSharp30)
            {

                if ((LicenseType)license.License.LicenseType == LicenseType.Starter)
                    return true;
            }

            return false;
        }




        private void CheckoutLicense(IntPtr window)
        {
            WebBrowser.OpenUrl(Links.CompareEditions, "options");
        }

        private void RegisterLicense(IntPtr window)
        {
            WizardWindow wizardWindow = new WizardWindow(
                                                    new RegisterLicenseProcess(LicenseProcessFlow.RegisterLicense, true))
            { 
                Title = "Register a license",                                                
            };
            // The passed handle becomes the wizard's owner so the dialog stays modal over that
            // window; Update runs after the dialog closes.
            new WindowInteropHelper(wizardWindow).Owner = window;
            wizardWindow.ShowDialog();
            this.Update();
        }

        private void OpenEvaluation(IntPtr window)
        {
            
            WizardWindow wizardWindow = new WizardWindow(new RegisterLicenseProcess(LicenseProcessFlow.StartEvaluationPeriod, true))
            {
                Title = "Try PostSharp Ultimate",
            };
            new WindowInteropHelper(wizardWindow).Owner = window;
            wizardWindow.ShowDialog();
            this.Update();
            
        }

        /// <summary>
        /// Changed may be raised on another thread; the Dispatched aspect runs this handler on the
        /// thread the ThreadAffine view belongs to before Update touches its state.
        /// </summary>
        [Dispatched]
        private void OnLicenseManagerChanged( object sender, EventArgs e)
        {
            this.Update();
        }

        /// <summary>
        /// Builds a license view the same way Update does, with this view as its parent.
        /// </summary>
        private LicenseView CreateLicenseView(LicenseConfiguration license)
        {
            return new LicenseView(license, this);
        }
    }
}
