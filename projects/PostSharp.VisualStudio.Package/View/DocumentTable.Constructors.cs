using System.Threading.Tasks;
using EnvDTE80;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Services.Locator;

namespace PostSharp.VisualStudio.View
{
    // The table's source and the source's services are imports that the locator's aspects would set (lost with the
    // weaving): taken in a constructor, as 094's and 095's copies take the IDE's site. Without arguments, the table
    // creates its source, as those copies do, and the source takes the IDE's services through IdeImports (what
    // [VsImport] and [MefImport] do) and the package's own from the package's service repository, before the
    // initialization that it starts once constructed, as [AsyncInitializedObjectAspect] does, after its imports.
    internal partial class DocumentTable
    {
        public DocumentTable() : this( new DocumentTableSource() )
        {
        }

        public DocumentTable( DocumentTableSource source )
        {
            this.source = source;

            // What [AsyncInitializedObjectAspect] does once the instance is constructed.
            this.BeginInitialize();
        }
    }

    internal partial class DocumentTableSource
    {
        public DocumentTableSource()
        {
            _ = this.ImportThenInitializeAsync();
        }

        public DocumentTableSource( DTE2 ide, IVsUIShell uiShell, IVsTrackProjectDocuments2 trackProjectDocuments, IVsRunningDocumentTable runningDocumentTable,
                                    ILanguageService languageService, IWorkspaceService workspaceService, IVsEditorAdaptersFactoryService editorAdaptersFactoryService )
        {
            this.ide = ide;
            this.uiShell = uiShell;
            this.trackProjectDocuments = trackProjectDocuments;
            this.runningDocumentTable = runningDocumentTable;
            this.languageService = languageService;
            this.workspaceService = workspaceService;
            this.editorAdaptersFactoryService = editorAdaptersFactoryService;

            // What [AsyncInitializedObjectAspect] does once the instance is constructed.
            this.BeginInitialize();
        }

        private async Task ImportThenInitializeAsync()
        {
            try
            {
                this.ide = await IdeImports.VsAsync<DTE2>( typeof(SDTE) );
                this.uiShell = await IdeImports.VsAsync<IVsUIShell>( typeof(SVsUIShell) );
                this.trackProjectDocuments = await IdeImports.VsAsync<IVsTrackProjectDocuments2>( typeof(SVsTrackProjectDocuments) );
                this.runningDocumentTable = await IdeImports.VsAsync<IVsRunningDocumentTable>( typeof(SVsRunningDocumentTable) );
                this.languageService = (ILanguageService) await OwnServiceRepository.RunTimeInstance.GetServiceAsync( typeof(ILanguageService) );
                this.workspaceService = (IWorkspaceService) await OwnServiceRepository.RunTimeInstance.GetServiceAsync( typeof(IWorkspaceService) );
                this.editorAdaptersFactoryService = await IdeImports.MefAsync<IVsEditorAdaptersFactoryService>();
            }
            finally
            {
                this.BeginInitialize();
            }
        }
    }
}
