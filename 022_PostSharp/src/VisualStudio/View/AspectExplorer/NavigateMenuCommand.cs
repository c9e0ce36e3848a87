/*
 * Runs a go-to-declaration command for the declarations selected in the aspect explorer. Invoking
 * it navigates to the first selected declaration that the service can open. Selection changes
 * enable the command only when some selected declaration is navigable.
 */
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Ceip;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Package;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.View.MenuCommands;
using System;
using System.Runtime.CompilerServices;

namespace PostSharp.VisualStudio.View.AspectExplorer
{
    [ThreadAffine]
    public sealed partial class NavigateMenuCommand : StaticMenuCommandBase
    {
        private readonly AspectExplorerControl control;

        private IGoToDeclarationService CodeLocationService { get; set; }

        [AsyncVoidMethod]
        protected override async void OnInvoked(object sender, EventArgs e)
        {
            // An empty selection returns before usage is reported.
            if (this.control.SelectedDeclarations.Count == 0)
            {
                return;
            }
            
            MetricsUtilities.ReportFeatureUsage("PostSharpExplorer.GoToDeclaration");

            foreach (DeclarationInfo declaration in this.control.SelectedDeclarations)
            {
                // A false result moves on to the next declaration, and the first success stops the
                // loop.
                if (await this.CodeLocationService.GoToDeclarationAsync(declaration, PostSharpPackage.Instance.DisposalToken))
                {
                    break;
                }
            }
        }

        [AsyncVoidMethod]
        private async void OnSelectionChanged()
        {
            foreach (var decl in this.control.SelectedDeclarations)
            {
                if (await this.CodeLocationService.IsGoToDeclarationAvailableAsync(decl, PostSharpPackage.Instance.DisposalToken))
                {
                    // The first available declaration is enough, so the rest are not checked.
                    this.Enabled = true;
                    return;
                }
            }

            // Reached when no declaration is available, including an empty selection.
            this.Enabled = false;
        }
    }
}
