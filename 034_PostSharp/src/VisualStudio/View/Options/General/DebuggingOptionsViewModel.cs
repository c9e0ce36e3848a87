/*
 * Presents the stored debugger options to an options page as two positive-sense flags, each the
 * inverse of a stored setting (StepOverAspects and FilterCallStack). The constructor subscribes to
 * Changed on the passed options, then keeps the object returned by GetEditable and loads the flags
 * from it. LoadProperties reads and inverts the stored values, and Apply inverts them back and
 * saves.
 */
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Common;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Configuration;

namespace PostSharp.VisualStudio.View.Options.General
{
    [NotifyPropertyChanged]
    [ThreadAffine]
    public class DebuggingOptionsViewModel
    {
        [Reference] private readonly IDebuggerOptions debuggingOptions;
        private bool stepIntoAspects;
        private bool showAspectCodeInCallStack;

        public bool StepIntoAspects
        {
            get => this.stepIntoAspects;
            set => this.stepIntoAspects = value;
        }

        public bool ShowAspectCodeInCallStack
        {
            get => this.showAspectCodeInCallStack;
            set => this.showAspectCodeInCallStack = value;
        }

        public void LoadProperties()
        {
            // Inverted because the stored setting has the opposite sense, so StepOverAspects true
            // gives StepIntoAspects false.
            this.StepIntoAspects = !this.debuggingOptions.StepOverAspects;
            this.ShowAspectCodeInCallStack = !this.debuggingOptions.FilterCallStack;
        }

        public void Apply()
        {
            this.debuggingOptions.FilterCallStack = !ShowAspectCodeInCallStack;
            this.debuggingOptions.StepOverAspects = !StepIntoAspects;
            // Save runs only after both settings are written.
            this.debuggingOptions.Save();
        }

        public DebuggingOptionsViewModel(IDebuggerOptions debuggerOptions)
        {
            // Subscribes on the passed options rather than the editable one, and each Changed
            // event overwrites both flags, discarding edits not yet applied.
            debuggerOptions.Changed += (sender, e) => { LoadProperties(); };
            this.debuggingOptions = (IDebuggerOptions)debuggerOptions.GetEditable();
            // Without this load both flags would keep their default of false.
            LoadProperties();
        }
    }
}
