/*
 * A static entry point builds the wizard window through a replaceable delegate.
 */
using System;
using System.Windows;
using PostSharp.Settings.Abstractions;
using PostSharp.Settings.Wizard;

namespace PostSharp.Settings.Wizard
{
    public static class WizardWindowFactory
    {
        public static Window CreateWizardWindow(BrandingResources branding, params IWizardProcess[] processes)
        {
            // Calls go through the delegate, so any replacement assigned to it is used.
            return CreateWizardWindowDelegate(branding, processes);
        }

        /// <summary>
        /// The field is public and writable. By default it builds a WizardWindow that is kept off
        /// the taskbar.
        /// </summary>
        public static Func<BrandingResources, IWizardProcess[], Window> CreateWizardWindowDelegate = (branding, processes) => new WizardWindow(branding, processes)
        {
            ShowInTaskbar = false
        };
    }
}
