/*
 * Exposes the quick-action provider's diagnostic rules as a list, built once MEF has supplied this
 * part's imports; until then Diagnostics is null.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using Microsoft.VisualStudio.ComponentModelHost;
using PostSharp.VisualStudio.Services.QuickAction;

namespace PostSharp.VisualStudio.Package.View.Diagnostics
{
    [Export(typeof(DiagnosticProvider))]
    internal class DiagnosticProvider : IPartImportsSatisfiedNotification
    {
        [Import]
        private QuickActionProvider quickActionProvider;
        public IList<IQuickActionDiagnostic> Diagnostics { get; private set; }

        /// <summary>
        /// MEF calls this after quickActionProvider has been injected, so it is set by the time the
        /// body runs.
        /// </summary>
        void IPartImportsSatisfiedNotification.OnImportsSatisfied()
        {
            var componentModel = (IComponentModel)Microsoft.VisualStudio.Shell.ServiceProvider.GlobalProvider.GetService(typeof(SComponentModel));
            // The provider's own imports are filled through the global component model before its
            // rules are read.
            componentModel.DefaultCompositionService.SatisfyImportsOnce(quickActionProvider);
            // Only rules implementing IQuickActionDiagnostic are kept, and they are copied into a
            // list.
            Diagnostics = quickActionProvider.GetRules().Where(d => d is IQuickActionDiagnostic).Cast<IQuickActionDiagnostic>().ToList();
        }
    }
}
