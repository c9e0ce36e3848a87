/*
 * Copies a name for the explorer's current selection to the clipboard and reports feature usage.
 * It uses the selected node's path when no declaration is selected, or the declaration's full name
 * when no language adapter is found.
 */
using System.Linq;
using System.Windows;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Ceip;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.View.MenuCommands;

namespace PostSharp.VisualStudio.View.AspectExplorer
{
    [ThreadAffine]
    public sealed partial class CopyNameMenuCommand : StaticMenuCommandBase
    {
        private class ImportedServices : AsyncInitializedObject
        {
            public PostSharp.VisualStudio.Services.Language.ILanguageService LanguageService { get; private set; }
        }

        private readonly AspectExplorerControl control;
        private readonly ImportedServices services;

        protected override void OnInvoked( object sender, System.EventArgs e )
        {
            // LanguageService is read below, so the command returns without copying or reporting
            // usage until the asynchronously initialized services are ready.
            if ( !this.services.IsInitialized )
            {
                return;
            }

            // Only the first selected declaration is used when several are selected.
            DeclarationInfo declaration = this.control.SelectedDeclarations.FirstOrDefault();
            MetricsUtilities.ReportFeatureUsage( "PostSharpExplorer.CopyName" );

            if ( declaration == null )
            {
                Clipboard.SetText( this.control.SelectedNode.FullPath );
            }
            else
            {
                var adapter = this.services.LanguageService.GetLanguageAdapter( declaration );

                // With no adapter for the declaration, its FullName is copied instead of the
                // class-view name.
                if ( adapter == null )
                {
                    Clipboard.SetText( declaration.FullName );
                }
                else
                {
                    Clipboard.SetText( adapter.GetClassViewName( declaration, Services.Language.ClassViewNameOptions.None ) );
                }
            }
        }
    }
}
