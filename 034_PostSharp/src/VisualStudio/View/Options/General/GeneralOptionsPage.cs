/*
 * Hosts a WPF options page named General that exposes two debugger settings, stepping over aspects
 * and filtering the call stack, read from an options object that may not be available yet. Apply
 * and load events are forwarded to the child control, and each setter saves its change at once.
 */
using System;
using PostSharp.Patterns.Diagnostics.Backends.MicrosoftDiagnostics;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Options;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.Locator;
using System.Runtime.InteropServices;
using System.Windows.Controls;

namespace PostSharp.VisualStudio.View.Options.General
{
    [Guid( "8A81F774-2A42-4DE7-A35C-1B6AE5B91BDB" )]
    [ComVisible( true )]
    public class GeneralOptionsPage : WpfBasedOptionsPage
    {
        public const string Name = "General";

        private AsyncRef<IDebuggerOptions> debuggerOptions;

        /// <summary>
        /// Casts Child to the control type that CreateWpfControl builds.
        /// </summary>
        public GeneralOptionsControl TypedChild => (GeneralOptionsControl)this.Child;

        protected override UserControl CreateWpfControl => new GeneralOptionsControl();

        protected override void OnApply()
        {
            this.TypedChild.OnApply();
        }

        protected override void OnLoaded()
        {
            this.TypedChild.OnLoaded();
        }

        public bool AreOptionsAvailable => this.debuggerOptions.IsAvailable;

        public bool EnableStepOverAspects
        {
            // Reports false while the options are unavailable, so stepping over aspects shows as
            // off.
            get => this.debuggerOptions.IsAvailable && this.debuggerOptions.Value.StepOverAspects;

            set
            {
                // Callers must check AreOptionsAvailable first, because setting while unavailable
                // throws.
                if (!this.debuggerOptions.IsAvailable)
                    throw new InvalidOperationException( "Options are not available. Check AreOptionsAvailable before setting this property." );

                // Writes go through the object returned by GetEditable, and Save then persists
                // them.
                var editable = (IDebuggerOptions)this.debuggerOptions.Value.GetEditable();
                editable.StepOverAspects = value;
                editable.Save();
            }
        }

        public bool EnableFilterCallStack
        {
            // Unlike EnableStepOverAspects, this reports true while the options are unavailable,
            // so filtering shows as on.
            get => !this.debuggerOptions.IsAvailable || this.debuggerOptions.Value.FilterCallStack;

            set
            {
                if (!this.debuggerOptions.IsAvailable)
                    throw new InvalidOperationException( "Options are not available. Check AreOptionsAvailable before setting this property." );

                var editable = (IDebuggerOptions)this.debuggerOptions.Value.GetEditable();
                editable.FilterCallStack = value;
                editable.Save();
            }
        }

    }
}
