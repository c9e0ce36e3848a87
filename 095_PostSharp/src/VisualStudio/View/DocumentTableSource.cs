/*
 * Keeps a cache of DocumentInfo objects for documents shown in Visual Studio windows, keyed by
 * running document table cookie, and raises events when entries are added, removed, opened or
 * closed and when the whole cache is invalidated or rebuilt. The constructor subscribes to running
 * document table events, project document tracking events and the project table's collection
 * change. Any file add, remove or rename, or any project collection change, sets the cache to null
 * and then reloads it through BeginDocumentsLoading. A document window shown while the cache is
 * missing or lacks that document forces an immediate reload. Dispose drops both Visual Studio
 * subscriptions using the stored cookies.
 */
using EnvDTE80;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio;
using PostSharp.Extensibility;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Settings;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Services.QuickAction;
using System;
using System.Collections.Immutable;
using Microsoft.VisualStudio.ComponentModelHost;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.View
{
    [HasInherited, ThreadAffine]
    internal class DocumentTableSource : IVsRunningDocTableEvents, IVsTrackProjectDocumentsEvents2, IDisposable
    {
        [Reference]
        private readonly DTE2 ide;

        [Reference]
        private readonly IVsUIShell uiShell;

        [Reference]
        private readonly IVsTrackProjectDocuments2 trackProjectDocuments;

        /// <summary>
        /// Frame of the document most recently removed by OnAfterDocumentWindowHide, so a repeated
        /// hide notification for the same frame is ignored.
        /// </summary>
        [Reference]
        private IVsWindowFrame lastClosedFrame;

        [Reference]
        private readonly IServiceProvider site;

        [Reference]
        private readonly Lazy<ILanguageAdapterFactory> languageAdapterFactory;

        [Reference]
        private readonly IVsRunningDocumentTable runningDocumentTable;

        [Reference]
        private readonly IQuickActionContextProjectTable projectTable;

        /// <summary>
        /// Cookie returned by AdviseRunningDocTableEvents; Dispose treats zero as not subscribed
        /// and resets it to zero after unsubscribing.
        /// </summary>
        private uint documentAdviceCookie;

        /// <summary>
        /// Cookie returned by AdviseTrackProjectDocumentsEvents, with the same zero convention as
        /// documentAdviceCookie.
        /// </summary>
        private uint trackProjectDocumentsCookie;

        /// <summary>
        /// Null means the cache has been invalidated: GetDocuments then returns an empty list, and
        /// TryEnsureDocumentsLoaded rebuilds it from the open window frames.
        /// </summary>
        [Child( ItemsRelationship = RelationshipKind.Reference )]
        private AdvisableDictionary<uint /*docCookie*/, DocumentInfo> documents;

        public event EventHandler<DocumentEventArgs> DocumentAdded;
        public event EventHandler<DocumentEventArgs> DocumentRemoved;
        public event EventHandler<DocumentEventArgs> DocumentOpened;
        public event EventHandler<DocumentEventArgs> DocumentClosed;
        /// <summary>
        /// Raised by every InvalidateCollection call, even when the cache was already null.
        /// </summary>
        public event EventHandler DocumentCollectionInvalidated;
        /// <summary>
        /// Raised after a full load; documents added during that load do not raise DocumentAdded,
        /// so listeners should read GetDocuments here.
        /// </summary>
        public event EventHandler DocumentCollectionLoaded;

        private bool loading;

        /// <summary>
        /// All fields are assigned before advising, because the environment may call back into this
        /// object as soon as a subscription exists.
        /// </summary>
        protected DocumentTableSource( IServiceProvider site, Lazy<ILanguageAdapterFactory> languageAdapterFactory, IQuickActionContextProjectTable projectTable )
        {
            this.site = site;
            this.languageAdapterFactory = languageAdapterFactory;
            this.ide = (DTE2) ServiceProviderHelper.GetServiceChecked( this.site, typeof(SDTE) );
            this.uiShell = (IVsUIShell) ServiceProviderHelper.GetServiceChecked( this.site, typeof(SVsUIShell) );
            this.trackProjectDocuments = (IVsTrackProjectDocuments2) ServiceProviderHelper.GetServiceChecked( this.site, typeof(SVsTrackProjectDocuments) );
            this.runningDocumentTable = (IVsRunningDocumentTable) ServiceProviderHelper.GetServiceChecked( this.site, typeof(SVsRunningDocumentTable) );
            this.projectTable = projectTable;

            // One local receives both cookies in turn; each is copied to its field straight after
            // its own Advise call.
            uint cookie;
            ExceptionHandler.ThrowOnFailure( this.runningDocumentTable.AdviseRunningDocTableEvents( this, out cookie ),
                "IVSRunningDocumentTable.AdviseRunningDocTableEvents" );
            this.documentAdviceCookie = cookie;

            ExceptionHandler.ThrowOnFailure( this.trackProjectDocuments.AdviseTrackProjectDocumentsEvents( this, out cookie ),
                "IVsTrackProjectDocuments2.AdviseTrackProjectDocumentsEvents" );
            this.trackProjectDocumentsCookie = cookie;

            this.projectTable.ProjectCollectionChanged += this.OnProjectsCollectionChanged;
        }

        /// <summary>
        /// A change in the project set can change the hierarchy behind every document, so the whole
        /// cache is dropped and rebuilt.
        /// </summary>
        [Dispatched]
        private void OnProjectsCollectionChanged( object sender, EventArgs e )
        {
            this.InvalidateCollection();
            this.BeginDocumentsLoading();
        }

        /// <summary>
        /// The running document table notifications that end with return 0 do nothing here; 0 is
        /// S_OK, so each is simply acknowledged.
        /// </summary>
        int IVsRunningDocTableEvents.OnAfterFirstDocumentLock( uint docCookie, uint dwRdtLockType, uint dwReadLocksRemaining, uint dwEditLocksRemaining )
        {
            return 0;
        }

        int IVsRunningDocTableEvents.OnBeforeLastDocumentUnlock( uint docCookie, uint dwRdtLockType, uint dwReadLocksRemaining, uint dwEditLocksRemaining )
        {
            return 0;
        }

        int IVsRunningDocTableEvents.OnAfterSave( uint docCookie )
        {
            return 0;
        }

        int IVsRunningDocTableEvents.OnAfterAttributeChange( uint docCookie, uint grfAttribs )
        {
            return 0;

        }
        /// <summary>
        /// Looks the shown document up in the cache, creating and caching it if needed, links it to
        /// its text buffer and raises DocumentOpened on its first show; always returns S_OK.
        /// </summary>
        int IVsRunningDocTableEvents.OnBeforeDocumentWindowShow( uint docCookie, int fFirstShow, IVsWindowFrame frame )
        {
            TraceUtility.TraceInformation( "OnBeforeDocumentWindowShow" );
            DocumentInfo documentInfo = null;

            if ( this.documents != null )
            {
                documentInfo = this.GetOrAddDocumentInfo( docCookie, frame );
            }

            // Reached when the cache was null, or when the document could not be built from its
            // cookie; either way the whole cache is dropped and rebuilt before one more try.
            if ( documentInfo == null )
            {
                this.InvalidateCollection();
                // False means the cache was invalidated again during the rebuild; a reload has
                // already been scheduled, and this show raises no DocumentOpened event.
                if ( !this.TryEnsureDocumentsLoaded() )
                {
                    return 0;
                }

                documentInfo = this.GetOrAddDocumentInfo( docCookie, frame );
            }

            if ( documentInfo == null )
            {
                return 0;
            }

            if ( documentInfo.TextBuffer == null )
            {
                return 0;
            }

            // The reference obtained for the text buffer only gets this DocumentInfo when it has
            // none yet, so an existing link is kept.
            var documentReference = DocumentInfoReference.Get( documentInfo.TextBuffer.Value, documentInfo );
            if ( documentReference != null && documentReference.DocumentInfo == null )
            {
                documentReference.DocumentInfo = documentInfo;
            }

            // fFirstShow is nonzero only on the first showing of the window, so later activations
            // of the same window do not raise DocumentOpened again.
            if ( fFirstShow > 0 )
            {
                this.OnDocumentOpened( documentInfo );
            }

            return 0;
        }

        /// <summary>
        /// Only the hierarchy and path are passed back; the call's HRESULT is not checked, and
        /// CreateDocumentInfo treats a null hierarchy or path as no document.
        /// </summary>
        private void GetDocumentProperties( uint docCookie, out IVsHierarchy hierarchy, out string path )
        {
            uint pdwReadLocks;
            uint pdwEditLocks;
            uint pitemid;
            IntPtr docData;

            this.runningDocumentTable.GetDocumentInfo( docCookie, out pdwReadLocks, out pdwEditLocks, out pitemid, out path, out hierarchy, out pitemid, out docData );
        }

        /// <summary>
        /// Removes the document of the hidden window and raises DocumentRemoved followed by
        /// DocumentClosed; always returns S_OK.
        /// </summary>
        int IVsRunningDocTableEvents.OnAfterDocumentWindowHide( uint docCookie, IVsWindowFrame frame )
        {
            TraceUtility.TraceInformation( "OnAfterDocumentWindowHide" );
            if ( this.lastClosedFrame == frame )
            {
                return 0;
            }

            DocumentInfo removedDocument;
            if ( this.TryRemoveDocument( docCookie, out removedDocument ) )
            {
                this.lastClosedFrame = frame;
                this.OnDocumentClosed( removedDocument );
            }

            return 0;
        }

        /// <summary>
        /// Requires a non-null cache, which both callers ensure. A new entry raises DocumentAdded;
        /// when the document cannot be built, null is returned and nothing is cached, so a later
        /// call tries again.
        /// </summary>
        private DocumentInfo GetOrAddDocumentInfo( uint docCookie, IVsWindowFrame frame )
        {
            DocumentInfo documentInfo;

            if ( !this.documents.TryGetValue( docCookie, out documentInfo ) )
            {
                documentInfo = this.CreateDocumentInfo( docCookie, frame );
                if ( documentInfo != null )
                {
                    this.AddDocument( docCookie, documentInfo, true );
                }
            }

            return documentInfo;
        }

        /// <summary>
        /// Returns null for a cookie whose running document table entry gives no hierarchy or no
        /// path.
        /// </summary>
        private DocumentInfo CreateDocumentInfo( uint docCookie, IVsWindowFrame frame )
        {
            IVsHierarchy hierarchy;
            string path;
            this.GetDocumentProperties( docCookie, out hierarchy, out path );

            if ( hierarchy == null || path == null )
            {
                return null;
            }

            return DocumentInfo.CreateDocumentInfo( this.site, frame, hierarchy, this.languageAdapterFactory.Value, this.projectTable, path, docCookie );
        }

        /// <summary>
        /// No query is vetoed; returning 0 leaves the supplied results unchanged.
        /// </summary>
        int IVsTrackProjectDocumentsEvents2.OnQueryAddFiles( IVsProject pProject, int cFiles, string[] rgpszMkDocuments, VSQUERYADDFILEFLAGS[] rgFlags, VSQUERYADDFILERESULTS[] pSummaryResult, VSQUERYADDFILERESULTS[] rgResults )
        {
            return 0;
        }

        // Note that these are after-the-fact, informational hints from the
        // project system about what *has* happened. If you want to prevent
        // something from happening such as having a file be added, removed, 
        // or renamed, then you need to handle the Query*xxx methods.
        int IVsTrackProjectDocumentsEvents2.OnAfterAddFilesEx( int cProjects, int cFiles, IVsProject[] rgpProjects, int[] rgFirstIndices, string[] rgpszMkDocuments,
            VSADDFILEFLAGS[] rgFlags )
        {
            this.InvalidateCollection();
            this.BeginDocumentsLoading();

            return 0;
        }

        /// <summary>
        /// Directory changes do not alter the cache; only file changes invalidate it.
        /// </summary>
        int IVsTrackProjectDocumentsEvents2.OnAfterAddDirectoriesEx( int cProjects, int cDirectories, IVsProject[] rgpProjects, int[] rgFirstIndices, string[] rgpszMkDocuments, VSADDDIRECTORYFLAGS[] rgFlags )
        {
            return 0;
        }

        int IVsTrackProjectDocumentsEvents2.OnAfterRemoveFiles( int cProjects, int cFiles, IVsProject[] rgpProjects, int[] rgFirstIndices, string[] rgpszMkDocuments,
            VSREMOVEFILEFLAGS[] rgFlags )
        {
            this.InvalidateCollection();
            this.BeginDocumentsLoading();

            return 0;
        }

        int IVsTrackProjectDocumentsEvents2.OnAfterRemoveDirectories( int cProjects, int cDirectories, IVsProject[] rgpProjects, int[] rgFirstIndices,
            string[] rgpszMkDocuments, VSREMOVEDIRECTORYFLAGS[] rgFlags )
        {
            return 0;
        }

        /// <summary>
        /// The cache is already dropped at query time, before the rename happens, and again in
        /// OnAfterRenameFiles, so one rename leads to two invalidations and two reloads.
        /// </summary>
        int IVsTrackProjectDocumentsEvents2.OnQueryRenameFiles( IVsProject pProject, int cFiles, string[] rgszMkOldNames, string[] rgszMkNewNames,
            VSQUERYRENAMEFILEFLAGS[] rgFlags, VSQUERYRENAMEFILERESULTS[] pSummaryResult, VSQUERYRENAMEFILERESULTS[] rgResults )
        {
            this.InvalidateCollection();
            this.BeginDocumentsLoading();

            return 0;
        }

        int IVsTrackProjectDocumentsEvents2.OnAfterRenameFiles( int cProjects, int cFiles, IVsProject[] rgpProjects, int[] rgFirstIndices, string[] rgszMkOldNames,
            string[] rgszMkNewNames, VSRENAMEFILEFLAGS[] rgFlags )
        {
            this.InvalidateCollection();
            this.BeginDocumentsLoading();
            return 0;
        }

        int IVsTrackProjectDocumentsEvents2.OnQueryRenameDirectories( IVsProject pProject, int cDirs, string[] rgszMkOldNames, string[] rgszMkNewNames, VSQUERYRENAMEDIRECTORYFLAGS[] rgFlags, VSQUERYRENAMEDIRECTORYRESULTS[] pSummaryResult, VSQUERYRENAMEDIRECTORYRESULTS[] rgResults )
        {
            return 0;
        }

        int IVsTrackProjectDocumentsEvents2.OnAfterRenameDirectories( int cProjects, int cDirs, IVsProject[] rgpProjects, int[] rgFirstIndices, string[] rgszMkOldNames, string[] rgszMkNewNames, VSRENAMEDIRECTORYFLAGS[] rgFlags )
        {
            return 0;
        }

        int IVsTrackProjectDocumentsEvents2.OnQueryAddDirectories( IVsProject pProject, int cDirectories, string[] rgpszMkDocuments, VSQUERYADDDIRECTORYFLAGS[] rgFlags, VSQUERYADDDIRECTORYRESULTS[] pSummaryResult, VSQUERYADDDIRECTORYRESULTS[] rgResults )
        {
            return 0;
        }

        int IVsTrackProjectDocumentsEvents2.OnQueryRemoveFiles( IVsProject pProject, int cFiles, string[] rgpszMkDocuments, VSQUERYREMOVEFILEFLAGS[] rgFlags, VSQUERYREMOVEFILERESULTS[] pSummaryResult, VSQUERYREMOVEFILERESULTS[] rgResults )
        {
            return 0;
        }

        int IVsTrackProjectDocumentsEvents2.OnQueryRemoveDirectories( IVsProject pProject, int cDirectories, string[] rgpszMkDocuments, VSQUERYREMOVEDIRECTORYFLAGS[] rgFlags, VSQUERYREMOVEDIRECTORYRESULTS[] pSummaryResult, VSQUERYREMOVEDIRECTORYRESULTS[] rgResults )
        {
            return 0;
        }

        int IVsTrackProjectDocumentsEvents2.OnAfterSccStatusChanged( int cProjects, int cFiles, IVsProject[] rgpProjects, int[] rgFirstIndices, string[] rgpszMkDocuments, uint[] rgdwSccStatus )
        {
            return 0;
        }

        /// <summary>
        /// The indexer overwrites any entry with the same cookie. notify is false during bulk
        /// loading, where one DocumentCollectionLoaded replaces the per-document events.
        /// </summary>
        private void AddDocument( uint docCookie, [Required] DocumentInfo document, bool notify )
        {
            documents[docCookie] = document;

            if ( notify )
            {
                DocumentAdded?.Invoke( this, new DocumentEventArgs( document ) );
            }
        }

        /// <summary>
        /// Returns false with a null document when the cache is null or does not hold the cookie;
        /// otherwise removes the entry and raises DocumentRemoved.
        /// </summary>
        private bool TryRemoveDocument( uint docCookie, out DocumentInfo removedDocument )
        {
            if ( this.documents == null || !this.documents.TryGetValue( docCookie, out removedDocument ) )
            {
                removedDocument = null;
                return false;
            }

            this.documents.Remove( docCookie );

            DocumentRemoved?.Invoke( this, new DocumentEventArgs( removedDocument ) );
            return true;
        }

        private void OnDocumentOpened( [Required] DocumentInfo document )
        {
            DocumentOpened?.Invoke( this, new DocumentEventArgs( document ) );
        }

        private void OnDocumentClosed( [Required] DocumentInfo document )
        {
            DocumentClosed?.Invoke( this, new DocumentEventArgs( document ) );
        }

        /// <summary>
        /// Clears the cached list of documents after a change has occurred
        /// so it can be recalculated next time it is requested.
        /// </summary>
        private void InvalidateCollection()
        {
            this.documents = null;

            DocumentCollectionInvalidated?.Invoke( this, EventArgs.Empty );
        }

        /// <summary>
        /// Returns a snapshot, so later cache changes do not affect the caller; an invalidated
        /// cache and an empty cache both give an empty list.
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
        /// Rebuilds the cache from the document window frames. The new dictionary is assigned
        /// before enumerating, so an invalidation raised while a DocumentInfo is created sets it
        /// back to null, and the loop can notice this.
        /// </summary>
        private bool TryEnsureDocumentsLoaded()
        {
            if ( this.documents != null )
            {
                return true;
            }

            documents = new AdvisableDictionary<uint, DocumentInfo>();


            IEnumWindowFrames windowFrameEnum;
            // The DTE window count is used only as an upper bound on the frames requested; Next
            // overwrites numberFrames with the number actually returned.
            uint numberFrames = (uint) this.ide.Windows.Count;
            IVsWindowFrame[] windowFrames = new IVsWindowFrame[numberFrames];

            // If the enumerator cannot be obtained, the cache stays empty but still counts as
            // loaded, and DocumentCollectionLoaded is raised.
            if ( this.uiShell.GetDocumentWindowEnum( out windowFrameEnum ) == 0 )
            {
                windowFrameEnum.Next( numberFrames, windowFrames, out numberFrames );
                for ( uint i = 0; i < numberFrames; i++ )
                {
                    IVsWindowFrame frame = windowFrames[i];
                    object docCookieObject;
                    if ( frame.GetProperty( ( int ) __VSFPROPID.VSFPROPID_DocCookie, out docCookieObject ) == 0 )
                    {
                        // The property comes back as a boxed int; a boxed value can only be
                        // unboxed to its exact type, so it is unboxed to int before the cast to
                        // uint.
                        uint docCookie = ( uint ) ( int ) docCookieObject;
                        DocumentInfo documentInfo = this.CreateDocumentInfo( docCookie, frame );

                        // if the loading was cancelled because the rundown table changed
                        if ( this.documents == null )
                        {
                            this.BeginDocumentsLoading();
                            return false;
                        }

                        if ( documentInfo != null )
                        {
                            this.AddDocument( docCookie, documentInfo, false );
                        }
                    }
                }
            }

            DocumentCollectionLoaded?.Invoke( this, EventArgs.Empty );
            return true;
        }

        /// <summary>
        /// Used by every change handler to rebuild the cache; the success flag is discarded because
        /// a failed load schedules another load itself.
        /// </summary>
        [Dispatched]
        private void BeginDocumentsLoading()
        {
            this.TryEnsureDocumentsLoaded();
        }

        /// <summary>
        /// Each subscription is removed only while its cookie is nonzero, and the cookie is then
        /// cleared, so calling Dispose again does nothing.
        /// </summary>
        public void Dispose()
        {
            if ( this.documentAdviceCookie != 0 )
            {
                ExceptionHandler.ThrowOnFailure( this.runningDocumentTable.UnadviseRunningDocTableEvents( this.documentAdviceCookie ),
                    "IVsRunningDocumentTable.UnadviseRunningDocTableEvents failed." );
                this.documentAdviceCookie = 0;
            }

            if ( this.trackProjectDocumentsCookie != 0 )
            {
                ExceptionHandler.ThrowOnFailure( this.trackProjectDocuments.UnadviseTrackProjectDocumentsEvents( this.trackProjectDocumentsCookie ),
                    "IVsTrackProjectDocuments2.UnadviseTrackProjectDocumentsEvents failed." );
                this.trackProjectDocumentsCookie = 0;
            }
        }
    }
}
