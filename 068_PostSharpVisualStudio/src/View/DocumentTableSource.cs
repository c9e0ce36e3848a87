/*
 * Keeps a dictionary of DocumentInfo objects for the document windows open in Visual Studio, keyed
 * by running-document-table cookie, and raises events when entries are added, removed, opened or
 * closed, or when the whole collection is dropped or rebuilt. The constructor subscribes to
 * running-document-table events, project-document tracking events and the project table's
 * collection-changed event. Window show and hide callbacks add or remove single entries. File add,
 * remove and rename events and project changes discard the dictionary and rebuild it from the UI
 * shell's document windows. A null dictionary means "not loaded", and callers check for it before
 * reading.
 */
using EnvDTE80;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Services.QuickAction;
using System;
using System.Collections.Immutable;

namespace PostSharp.VisualStudio.View
{
    /// <summary>
    /// The class implements both Visual Studio sink interfaces itself, so the constructor passes
    /// this to the advise calls; most callbacks only return S_OK.
    /// </summary>
    [ ThreadAffine ]
    internal class DocumentTableSource : IVsRunningDocTableEvents, IVsTrackProjectDocumentsEvents2, IDisposable
    {
        /// <summary>
        /// Raised only through GetOrAddDocumentInfo, never for entries created during a bulk load.
        /// </summary>
        public event System.EventHandler<DocumentEventArgs> DocumentAdded;

        /// <summary>
        /// Raised by TryRemoveDocument, before any DocumentClosed for the same entry.
        /// </summary>
        public event System.EventHandler<DocumentEventArgs> DocumentRemoved;

        /// <summary>
        /// Raised only when a window is shown for the first time, so re-showing an existing window
        /// does not raise it again.
        /// </summary>
        public event System.EventHandler<DocumentEventArgs> DocumentOpened;

        public event System.EventHandler<DocumentEventArgs> DocumentClosed;

        /// <summary>
        /// Raised every time the dictionary is set to null, before any reload starts.
        /// </summary>
        public event System.EventHandler DocumentCollectionInvalidated;

        /// <summary>
        /// Raised only when a bulk load finishes; a load that aborts because it was invalidated
        /// does not raise it.
        /// </summary>
        public event System.EventHandler DocumentCollectionLoaded;

        /// <summary>
        /// Null until the first load and after each invalidation; keys are the cookies reported by
        /// the running document table and the window frames.
        /// </summary>
        [Child( ItemsRelationship = RelationshipKind.Composition )]
        private AdvisableDictionary<uint, DocumentInfo> documents;

        private bool loading;

        /// <summary>
        /// A change in the project set can change every document's hierarchy, so the whole
        /// collection is rebuilt instead of patched.
        /// </summary>
        private void OnProjectsCollectionChanged( object sender, EventArgs e )
        {
            this.InvalidateCollection();
            this.BeginDocumentsLoading();
        }

        #region IVsRunningDocTableEvents implementation

        /// <summary>
        /// The lock, save and attribute callbacks take no part in tracking and only acknowledge
        /// with S_OK.
        /// </summary>
        int IVsRunningDocTableEvents.OnAfterFirstDocumentLock( uint docCookie, uint dwRdtLockType, uint dwReadLocksRemaining, uint dwEditLocksRemaining )
        {
            return VSConstants.S_OK;
        }

        int IVsRunningDocTableEvents.OnBeforeLastDocumentUnlock( uint docCookie, uint dwRdtLockType, uint dwReadLocksRemaining, uint dwEditLocksRemaining )
        {
            return VSConstants.S_OK;
        }

        int IVsRunningDocTableEvents.OnAfterSave( uint docCookie )
        {
            return VSConstants.S_OK;
        }

        int IVsRunningDocTableEvents.OnAfterAttributeChange( uint docCookie, uint grfAttribs )
        {
            return VSConstants.S_OK;
        }

        int IVsRunningDocTableEvents.OnBeforeDocumentWindowShow( uint docCookie, int fFirstShow, IVsWindowFrame frame )
        {
            TraceUtility.TraceInformation( "OnBeforeDocumentWindowShow" );

            DocumentInfo document = null;

            // When loaded, the window's cookie is looked up, or an entry is created and
            // DocumentAdded is raised.
            if ( this.documents != null )
            {
                document = this.GetOrAddDocumentInfo( docCookie, frame );
            }

            // Null here means either nothing was loaded or no entry could be built for the cookie;
            // in both cases the collection is rebuilt and the lookup retried once.
            if ( document == null )
            {
                this.InvalidateCollection();

                // False means the load was invalidated midway, so this show is not tracked.
                if ( ! this.TryEnsureDocumentsLoaded() )
                {
                    return VSConstants.S_OK;
                }

                document = this.GetOrAddDocumentInfo( docCookie, frame );
            }

            // Still null after a fresh load: the running document table gives no hierarchy or path
            // for this cookie.
            if ( document == null )
            {
                return VSConstants.S_OK;
            }

            if ( document.TextBuffer == null )
            {
                return VSConstants.S_OK;
            }

            // Links the text buffer's reference to this entry, only when the reference exists and
            // has no entry yet.
            var reference = DocumentInfoReference.Get( document.TextBuffer.Value, document );

            if ( reference != null && reference.DocumentInfo == null )
            {
                reference.DocumentInfo = document;
            }

            if ( fFirstShow > 0 )
            {
                this.OnDocumentOpened( document );
            }

            return VSConstants.S_OK;
        }

        /// <summary>
        /// Reads only the document path and owning hierarchy from the running document table and
        /// discards its other outputs.
        /// </summary>
        private void GetDocumentProperties( uint docCookie, out IVsHierarchy hierarchy, out string path )
        {
            this.runningDocumentTable.GetDocumentInfo( docCookie, out _, out _, out _, out path, out hierarchy, out _, out _ );
        }

        int IVsRunningDocTableEvents.OnAfterDocumentWindowHide( uint docCookie, IVsWindowFrame frame )
        {
            TraceUtility.TraceInformation( "OnAfterDocumentWindowHide" );

            // Hide can be reported again for a frame already handled; the remembered frame makes
            // the repeat a no-op.
            if ( this.lastClosedFrame == frame )
            {
                return VSConstants.S_OK;
            }

            // DocumentClosed is raised only when the cookie was tracked and has just been removed.
            if ( this.TryRemoveDocument( docCookie, out var document ) )
            {
                this.lastClosedFrame = frame;
                this.OnDocumentClosed( document );
            }

            return VSConstants.S_OK;
        }

        #endregion

        #region Event handling

        /// <summary>
        /// Requires a non-null dictionary; returns null and stores nothing when no entry can be
        /// built.
        /// </summary>
        private DocumentInfo GetOrAddDocumentInfo( uint docCookie, IVsWindowFrame frame )
        {
            if ( this.documents.TryGetValue( docCookie, out var document ) )
            {
                return document;
            }

            document = this.CreateDocumentInfo( docCookie, frame );

            if ( document != null )
            {
                this.AddDocument( docCookie, document, true );
            }

            return document;
        }

        /// <summary>
        /// Returns null when the cookie has no hierarchy or path; forcing the lazy language adapter
        /// factory happens only past that check.
        /// </summary>
        private DocumentInfo CreateDocumentInfo( uint docCookie, IVsWindowFrame frame )
        {
            this.GetDocumentProperties( docCookie, out IVsHierarchy hierarchy, out string path );

            if ( hierarchy == null || path == null )
            {
                return null;
            }

            return DocumentInfo.CreateDocumentInfo( this.site, frame, hierarchy, this.languageAdapterFactory.Value, this.projectTable, path, docCookie );
        }


        int IVsTrackProjectDocumentsEvents2.OnQueryAddFiles( IVsProject pProject, int cFiles, string[] rgpszMkDocuments, VSQUERYADDFILEFLAGS[] rgFlags, VSQUERYADDFILERESULTS[] pSummaryResult, VSQUERYADDFILERESULTS[] rgResults )
        {
            return VSConstants.S_OK;
        }


        /// <summary>
        /// Added files are not patched in; the collection is invalidated and loaded again at once.
        /// </summary>
        int IVsTrackProjectDocumentsEvents2.OnAfterAddFilesEx( int cProjects, int cFiles, IVsProject[] rgpProjects, int[] rgFirstIndices, string[] rgpszMkDocuments, VSADDFILEFLAGS[] rgFlags )
        {
            this.InvalidateCollection();
            this.BeginDocumentsLoading();

            return VSConstants.S_OK;
        }


        int IVsTrackProjectDocumentsEvents2.OnAfterAddDirectoriesEx( int cProjects, int cDirectories, IVsProject[] rgpProjects, int[] rgFirstIndices, string[] rgpszMkDocuments, VSADDDIRECTORYFLAGS[] rgFlags )
        {
            return VSConstants.S_OK;
        }

        int IVsTrackProjectDocumentsEvents2.OnAfterRemoveFiles( int cProjects, int cFiles, IVsProject[] rgpProjects, int[] rgFirstIndices, string[] rgpszMkDocuments, VSREMOVEFILEFLAGS[] rgFlags )
        {
            this.InvalidateCollection();
            this.BeginDocumentsLoading();

            return VSConstants.S_OK;
        }

        int IVsTrackProjectDocumentsEvents2.OnAfterRemoveDirectories( int cProjects, int cDirectories, IVsProject[] rgpProjects, int[] rgFirstIndices, string[] rgpszMkDocuments, VSREMOVEDIRECTORYFLAGS[] rgFlags )
        {
            return VSConstants.S_OK;
        }

        /// <summary>
        /// The rebuild runs both when a rename is queried and after it completes, so the collection
        /// is loaded twice for one rename.
        /// </summary>
        int IVsTrackProjectDocumentsEvents2.OnQueryRenameFiles( IVsProject pProject, int cFiles, string[] rgszMkOldNames, string[] rgszMkNewNames, VSQUERYRENAMEFILEFLAGS[] rgFlags, VSQUERYRENAMEFILERESULTS[] pSummaryResult, VSQUERYRENAMEFILERESULTS[] rgResults )
        {
            this.InvalidateCollection();
            this.BeginDocumentsLoading();

            return VSConstants.S_OK;
        }

        int IVsTrackProjectDocumentsEvents2.OnAfterRenameFiles( int cProjects, int cFiles, IVsProject[] rgpProjects, int[] rgFirstIndices, string[] rgszMkOldNames, string[] rgszMkNewNames, VSRENAMEFILEFLAGS[] rgFlags )
        {
            this.InvalidateCollection();
            this.BeginDocumentsLoading();

            return VSConstants.S_OK;
        }


        int IVsTrackProjectDocumentsEvents2.OnQueryRenameDirectories( IVsProject pProject, int cDirs, string[] rgszMkOldNames, string[] rgszMkNewNames, VSQUERYRENAMEDIRECTORYFLAGS[] rgFlags, VSQUERYRENAMEDIRECTORYRESULTS[] pSummaryResult, VSQUERYRENAMEDIRECTORYRESULTS[] rgResults )
        {
            return VSConstants.S_OK;
        }

        int IVsTrackProjectDocumentsEvents2.OnAfterRenameDirectories( int cProjects, int cDirs, IVsProject[] rgpProjects, int[] rgFirstIndices, string[] rgszMkOldNames, string[] rgszMkNewNames, VSRENAMEDIRECTORYFLAGS[] rgFlags )
        {
            return VSConstants.S_OK;
        }


        int IVsTrackProjectDocumentsEvents2.OnQueryAddDirectories( IVsProject pProject, int cDirectories, string[] rgpszMkDocuments, VSQUERYADDDIRECTORYFLAGS[] rgFlags, VSQUERYADDDIRECTORYRESULTS[] pSummaryResult, VSQUERYADDDIRECTORYRESULTS[] rgResults )
        {
            return VSConstants.S_OK;
        }

        int IVsTrackProjectDocumentsEvents2.OnQueryRemoveFiles( IVsProject pProject, int cFiles, string[] rgpszMkDocuments, VSQUERYREMOVEFILEFLAGS[] rgFlags, VSQUERYREMOVEFILERESULTS[] pSummaryResult, VSQUERYREMOVEFILERESULTS[] rgResults )
        {
            return VSConstants.S_OK;
        }

        int IVsTrackProjectDocumentsEvents2.OnQueryRemoveDirectories( IVsProject pProject, int cDirectories, string[] rgpszMkDocuments, VSQUERYREMOVEDIRECTORYFLAGS[] rgFlags, VSQUERYREMOVEDIRECTORYRESULTS[] pSummaryResult, VSQUERYREMOVEDIRECTORYRESULTS[] rgResults )
        {
            return VSConstants.S_OK;
        }

        int IVsTrackProjectDocumentsEvents2.OnAfterSccStatusChanged( int cProjects, int cFiles, IVsProject[] rgpProjects, int[] rgFirstIndices, string[] rgpszMkDocuments, uint[] rgdwSccStatus )
        {
            return VSConstants.S_OK;
        }
        #endregion

        /// <summary>
        /// The indexer overwrites any entry already stored under the same cookie; notify is false
        /// during bulk loading so listeners are not flooded.
        /// </summary>
        private void AddDocument( uint docCookie, [Required] DocumentInfo document, bool notify )
        {
            this.documents[ docCookie ] = document;

            if ( notify )
            {
                this.DocumentAdded?.Invoke( this, new DocumentEventArgs( document ) );
            }
        }

        /// <summary>
        /// Returns false when the collection is not loaded or the cookie is unknown; the out value
        /// is then null.
        /// </summary>
        private bool TryRemoveDocument( uint docCookie, out DocumentInfo removedDocument )
        {
            if ( this.documents == null || !this.documents.TryGetValue( docCookie, out removedDocument ) )
            {
                removedDocument = null;
                return false;
            }

            this.documents.Remove( docCookie );

            this.DocumentRemoved?.Invoke( this, new DocumentEventArgs( removedDocument ) );

            return true;
        }

        private void OnDocumentOpened( [Required] DocumentInfo document )
        {
            this.DocumentOpened?.Invoke( this, new DocumentEventArgs( document ) );
        }

        private void OnDocumentClosed( [Required] DocumentInfo document )
        {
            this.DocumentClosed?.Invoke( this, new DocumentEventArgs( document ) );
        }

        /// <summary>
        /// The field is cleared before the event so handlers calling GetDocuments get an empty
        /// list.
        /// </summary>
        private void InvalidateCollection()
        {
            this.documents = null;
            this.DocumentCollectionInvalidated?.Invoke( this, EventArgs.Empty );
        }

        /// <summary>
        /// Returns a snapshot, so later changes to the dictionary do not show in the list a caller
        /// holds.
        /// </summary>
        internal ImmutableList<DocumentInfo> GetDocuments()
        {
            if ( this.documents == null )
            {
                return ImmutableList<DocumentInfo>.Empty;
            }

            return this.documents.Values.ToImmutableList();
        }

        /// <summary>
        /// Builds a fresh dictionary from the open document windows. For example, if the IDE
        /// reports 5 windows, a 5-slot array is allocated, Next fills it with the document frames
        /// it returns, say 2, and resets count to 2, so the loop visits 2 frames. Frames without a
        /// doc cookie property are skipped, and frames with no hierarchy or path add nothing.
        /// </summary>
        private bool TryEnsureDocumentsLoaded()
        {
            if ( this.documents != null )
            {
                return true;
            }

            this.documents = new AdvisableDictionary<uint, DocumentInfo>();

            // The IDE's window count sets both the buffer size and the most frames requested from
            // the enumerator.
            var count = (uint) this.ide.Windows.Count;
            var array = new IVsWindowFrame[count];

            if ( this.uiShell.GetDocumentWindowEnum( out var windowEnum ) == VSConstants.S_OK )
            {
                windowEnum.Next( count, array, out count );

                for ( uint i = 0; i < count; i++ )
                {
                    var windowFrame = array[i];

                    if ( windowFrame.GetProperty( (int) __VSFPROPID.VSFPROPID_DocCookie, out var docCookie ) == VSConstants.S_OK )
                    {
                        // The cookie property arrives boxed as an int and is cast to uint for the
                        // dictionary key.
                        var document = this.CreateDocumentInfo( (uint) (int) docCookie, windowFrame );

                        // The nested load has already replaced the dictionary, so this pass stops
                        // without raising DocumentCollectionLoaded.
                        if ( this.documents == null )
                        {
                            // The list got invalidated while loading.
                            this.BeginDocumentsLoading();
                            return false;
                        }

                        if ( document != null )
                        {
                            this.AddDocument( (uint) (int) docCookie, document, false );
                        }
                    }
                }
            }

            this.DocumentCollectionLoaded?.Invoke( this, EventArgs.Empty );

            return true;
        }

        /// <summary>
        /// Runs the load at once on the calling thread and ignores its result.
        /// </summary>
        private void BeginDocumentsLoading()
        {
            this.TryEnsureDocumentsLoaded();
        }

        #region Services and disposal

        /// <summary>
        /// Used only to read the window count that sizes the frame buffer.
        /// </summary>
        [Reference] private readonly DTE2 ide;

        [Reference] private readonly IVsUIShell uiShell;

        [Reference] private readonly IVsTrackProjectDocuments2 trackProjectDocuments;

        /// <summary>
        /// Frame of the most recent hide that removed an entry; compared by reference in
        /// OnAfterDocumentWindowHide.
        /// </summary>
        [Reference] private IVsWindowFrame lastClosedFrame;

        [Reference] private readonly IServiceProvider site;

        /// <summary>
        /// Its Value is read only when a DocumentInfo is created.
        /// </summary>
        [Reference] private readonly Lazy<ILanguageAdapterFactory> languageAdapterFactory;

        [Reference] private readonly IVsRunningDocumentTable runningDocumentTable;

        [Reference] private readonly IQuickActionContextProjectTable projectTable;

        /// <summary>
        /// VSCOOKIE_NIL means no running-document-table subscription is held; Dispose resets it.
        /// </summary>
        private uint documentAdviceCookie;

        private uint trackProjectDocumentsCookie;

        /// <summary>
        /// Each subscription is released only if its cookie is set and the cookie is then reset, so
        /// a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            if ( this.documentAdviceCookie != VSConstants.VSCOOKIE_NIL )
            {
                ExceptionHandler.ThrowOnFailure( this.runningDocumentTable.UnadviseRunningDocTableEvents( this.documentAdviceCookie ), "IVsRunningDocumentTable.UnadviseRunningDocTableEvents failed." );
                this.documentAdviceCookie = VSConstants.VSCOOKIE_NIL;
            }


            if ( this.trackProjectDocumentsCookie != VSConstants.VSCOOKIE_NIL )
            {
                ExceptionHandler.ThrowOnFailure( this.trackProjectDocuments.UnadviseTrackProjectDocumentsEvents( this.trackProjectDocumentsCookie ), "IVsTrackProjectDocuments2.UnadviseTrackProjectDocumentsEvents failed." );
                this.trackProjectDocumentsCookie = VSConstants.VSCOOKIE_NIL;
            }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Services are resolved before the subscriptions are made so callbacks arriving right away
        /// find every field set; the dictionary stays null until a callback needs it.
        /// </summary>
        public DocumentTableSource(
            IServiceProvider site,
            Lazy<ILanguageAdapterFactory> languageAdapterFactory,
            IQuickActionContextProjectTable projectTable )
        {
            this.site = site;
            this.languageAdapterFactory = languageAdapterFactory;
            this.ide = (DTE2) ServiceProviderHelper.GetServiceChecked( this.site, typeof(SDTE) );
            this.uiShell = (IVsUIShell) ServiceProviderHelper.GetServiceChecked( this.site, typeof(SVsUIShell) );
            this.trackProjectDocuments = (IVsTrackProjectDocuments2) ServiceProviderHelper.GetServiceChecked( site, typeof(SVsTrackProjectDocuments) );
            this.runningDocumentTable = (IVsRunningDocumentTable) ServiceProviderHelper.GetServiceChecked( this.site, typeof(SVsRunningDocumentTable) );
            this.projectTable = projectTable;

            ExceptionHandler.ThrowOnFailure( this.runningDocumentTable.AdviseRunningDocTableEvents( this, out this.documentAdviceCookie ), "IVSRunningDocumentTable.AdviseRunningDocTableEvents" );
            ExceptionHandler.ThrowOnFailure( this.trackProjectDocuments.AdviseTrackProjectDocumentsEvents( this, out this.trackProjectDocumentsCookie ), "IVsTrackProjectDocuments2.AdviseTrackProjectDocumentsEvents" );
            this.projectTable.ProjectCollectionChanged += this.OnProjectsCollectionChanged;
        }

        #endregion
    }
}
