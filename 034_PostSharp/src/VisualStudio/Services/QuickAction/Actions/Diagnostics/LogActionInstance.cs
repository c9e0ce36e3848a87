/*
 * Chooses the logging attribute from the selected profile, adds the PostSharp.Extensibility
 * import, and builds the dialog flow by chaining any base wizard with a logging-specific wizard.
 */
using System.Collections.Generic;
using System.Linq;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.Settings.Wizard;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.VisualStudio.Services.Assistant;
using PostSharp.VisualStudio.View.Dialogs.Diagnostics;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Diagnostics
{
    [Immutable]
    public partial class LogActionInstance : CustomAttributeQuickActionInstance
    {
        /// <summary>
        /// The property pattern is false when SelectedProfile is null, so a null profile yields
        /// "Log"; only a profile named "Exceptions" gives "LogException", and so
        /// "LogExceptionAttribute".
        /// </summary>
        public override string AttributeShortName =>
            this.State.SelectedProfile is not {ProfileName: "Exceptions"}
                ? "Log"
                : "LogException";

        public override string AttributeName => this.AttributeShortName + "Attribute";


        public override IEnumerable<string> GetImports()
        {
            // Union drops duplicates, so the namespace appears once even if the base imports
            // already contain it.
            return base.GetImports().Union(new[] {"PostSharp.Extensibility"});
        }

        public override bool HasDialog => true;

        public override IWizardProcess GetUserInterface()
        {
            var customActionWizardProcess = base.GetUserInterface();
            var extensibilityActionWizardProcess = new LogWizardProcess(this);
            
            // When the base has no wizard, only the logging wizard runs; otherwise the base wizard
            // comes first and the logging wizard second.
            return customActionWizardProcess != null
                ? new CompositeProgressProcess(new[] {customActionWizardProcess, extensibilityActionWizardProcess}): extensibilityActionWizardProcess;
        }
    }
}
