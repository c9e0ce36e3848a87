using System;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.Locator;

#pragma warning disable 420
namespace PostSharp.VisualStudio.View.Options.General
{
    /// <summary>
    /// Options page for general PostSharp options.
    /// </summary>
    [ComVisible(true)]
    [ThreadAffine]
    [Guid("8A81F774-2A42-4DE7-A35C-1B6AE5B91BDB")]
    public class GeneralOptionsPage : WpfBasedOptionsPage
    {
        /// <summary>
        /// The name of General options page.
        /// </summary>
        public const string Name = "General";

        #pragma warning disable CS0618 // Type or member is obsolete
        private AsyncRef<IDebuggerOptions> debuggerOptions { get; set; } = DebuggerInterop.DebuggerServices.GetAsync<IDebuggerOptions>();
        #pragma warning restore CS0618 // Type or member is obsolete

        /// <summary>
        /// Gets a typed <see cref="GeneralOptionsControl"/>.
        /// </summary>
        public GeneralOptionsControl TypedChild => (GeneralOptionsControl) this.Child;

        /// <summary>
        /// Instantiates the <see cref="UserControl"/>.
        /// </summary>
        protected override UserControl CreateWpfControl =>  new GeneralOptionsControl();

        /// <summary>
        /// Handles control's Apply event.
        /// </summary>
        protected override void OnApply()
        {
            TypedChild.OnApply();
        }

        /// <summary>
        /// Handles the OnLoaded event.
        /// </summary>
        protected override void OnLoaded()
        {
            TypedChild.OnLoaded();
        }

        public bool AreOptionsAvailable => debuggerOptions.IsAvailable;

        bool CheckOptionsAvailability()
        {
            if (!debuggerOptions.IsAvailable)
            {
                return false;
            }
            else
            {
                return true;
            }
            
        }

        /// <summary>
        /// Gets or sets the property <see cref="IDebuggerOptions.StepOverAspects"/>, or <c>false</c>
        /// if the options are not ready.
        /// </summary>
        public bool EnableStepOverAspects
        {
            get => debuggerOptions.IsAvailable ? debuggerOptions.Value.StepOverAspects : false;
            set
            {
                if (!this.CheckOptionsAvailability())
                {
                    return;
                }

                var editableOptions = (IDebuggerOptions) debuggerOptions.Value.GetEditable();
                                                editableOptions.StepOverAspects = value;
                editableOptions.Save();
            }
        }

        /// <summary>
        /// Gets or sets the property <see cref="IDebuggerOptions.FilterCallStack"/>, or <c>true</c>
        /// if the options are not ready.
        /// </summary>
        public bool EnableFilterCallStack
        {
            get => debuggerOptions.IsAvailable ? debuggerOptions.Value.FilterCallStack : true;
            set
            {
                if (!this.CheckOptionsAvailability())
                {
                    return;
                }

                var editableOptions = (IDebuggerOptions) debuggerOptions.Value.GetEditable();
                editableOptions.FilterCallStack = value;
                editableOptions.Save();
            }
        }
    }
}
