using EnvDTE80;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Services.Locator;

namespace PostSharp.VisualStudio.View
{
    // The table's source and the source's services are imports that the locator's aspects would set (lost with the
    // weaving): taken in a constructor, as 094's and 095's copies take the IDE's site. Without arguments, the table
    // creates its source, as those copies do, and the source takes the IDE's services from its global service provider
    // (as the solution watcher does) and the package's own from the package's service repository.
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
            : this( (DTE2) ServiceProvider.GlobalProvider.GetService( typeof(SDTE) ),
                    (IVsUIShell) ServiceProvider.GlobalProvider.GetService( typeof(SVsUIShell) ),
                    (IVsTrackProjectDocuments2) ServiceProvider.GlobalProvider.GetService( typeof(SVsTrackProjectDocuments) ),
                    (IVsRunningDocumentTable) ServiceProvider.GlobalProvider.GetService( typeof(SVsRunningDocumentTable) ),
                    (ILanguageService) OwnServiceRepository.RunTimeInstance.GetService( typeof(ILanguageService) ),
                    (IWorkspaceService) OwnServiceRepository.RunTimeInstance.GetService( typeof(IWorkspaceService) ),
                    ( (IComponentModel) ServiceProvider.GlobalProvider.GetService( typeof(SComponentModel) ) ).GetService<IVsEditorAdaptersFactoryService>() )
        {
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
    }
}
