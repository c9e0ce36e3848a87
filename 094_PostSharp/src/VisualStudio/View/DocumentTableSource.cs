/*
 * Keeps a cache of the documents shown in Visual Studio document windows, keyed by
 * running-document-table cookie, and raises events as those windows are shown, hidden or their
 * files renamed. The constructor subscribes to running-document-table and project-document events,
 * and Dispose unsubscribes using the saved cookies. A null dictionary marks the cache as stale,
 * and GetDocuments and the window-show handler rebuild it by enumerating document window frames.
 * Window-show events add and open documents, window-hide events remove and close them, and rename
 * events only invalidate the cache so that the next read reloads it.
 */
using System;
using System.Collections.Immutable;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Language;

namespace PostSharp.VisualStudio.View
{
    /// <summary>
    /// Instances stay subscribed to IDE events from construction until Dispose is called.
    /// </summary>
    [ThreadAffine]
    internal class DocumentTableSource : IVsRunningDocTableEvents, IPackageExtensionService, IDisposable, IVsTrackProjectDocumentsEvents2
    {
        /// <summary>
        /// Null means the cache is stale. LoadDocuments replaces it with a fresh dictionary, and
        /// both GetDocuments and OnBeforeDocumentWindowShow reload it before reading.
        /// </summary>
        [Child( ItemsRelationship = RelationshipKind.Reference )]
        AdvisableDictionary<uint, DocumentInfo> documents;

        [Reference]
        private readonly DTE2 ide;
        [Reference]
        private readonly IVsUIShell uiShell;
        [Reference]
        private readonly IVsTrackProjectDocuments2 trackProjectDocuments;
        /// <summary>
        /// The frame whose hide was last handled, so a repeated hide for the same frame returns
        /// early instead of closing the document again.
        /// </summary>
        [Reference]
        private IVsWindowFrame lastClosedFrame;
        [Reference]
        private readonly IServiceProvider site;
        [Reference]
        private readonly Lazy<ILanguageAdapterFactory> languageAdapterFactory;
        [Reference]
        private readonly IVsRunningDocumentTable runningDocumentTable;
        /// <summary>
        /// Cookies returned by the two Advise calls. Zero means no subscription is active, which
        /// lets Dispose skip that subscription and stay idempotent.
        /// </summary>
        private uint documentAdviceCookie;
        private uint trackProjectDocumentsCookie;

        /// <summary>
        /// All four services are resolved before any Advise call, because callbacks may use the
        /// running document table, shell and IDE as soon as this object is subscribed.
        /// </summary>
        protected DocumentTableSource(IServiceProvider site, Lazy<ILanguageAdapterFactory> languageAdapterFactory)
        {
            this.site = site;
            this.languageAdapterFactory = languageAdapterFactory;

            ide = (DTE2)ServiceProviderHelper.GetServiceChecked(this.site, typeof(SDTE));
            uiShell = (IVsUIShell)ServiceProviderHelper.GetServiceChecked(this.site, typeof(SVsUIShell));
            trackProjectDocuments = (IVsTrackProjectDocuments2)ServiceProviderHelper.GetServiceChecked(this.site, typeof(SVsTrackProjectDocuments));
            runningDocumentTable = (IVsRunningDocumentTable)ServiceProviderHelper.GetServiceChecked(this.site, typeof(SVsRunningDocumentTable));

            // One local receives both cookies in turn, and each is copied to its field right after
            // its own Advise call.
            uint cookie;

            ExceptionHandler.ThrowOnFailure(runningDocumentTable.AdviseRunningDocTableEvents(this, out cookie),
                                            "IVSRunningDocumentTable.AdviseRunningDocTableEvents");
            documentAdviceCookie = cookie;


            ExceptionHandler.ThrowOnFailure(trackProjectDocuments.AdviseTrackProjectDocumentsEvents(this, out cookie),
                                            "IVsTrackProjectDocuments2.AdviseTrackProjectDocumentsEvents");
            trackProjectDocumentsCookie = cookie;
        }

        /// <summary>
        /// Added and Removed follow changes to the dictionary, Opened and Closed follow a window's
        /// first show and its hide, and DocumentsCollectionChanged fires whenever the cache is
        /// invalidated.
        /// </summary>
        public event EventHandler<DocumentEventArgs> DocumentAdded;
        public event EventHandler<DocumentEventArgs> DocumentRemoved;
        public event EventHandler<DocumentEventArgs> DocumentOpened;
        public event EventHandler<DocumentEventArgs> DocumentClosed;
        public event EventHandler DocumentsCollectionChanged;

        #region IVsRunningDocTableEvents

        /// <summary>
        /// Lock, save and attribute notifications are acknowledged with S_OK and not tracked; only
        /// window show and hide touch the cache.
        /// </summary>
        int IVsRunningDocTableEvents.OnAfterFirstDocumentLock( uint docCookie, uint dwRDTLockType, uint dwReadLocksRemaining, uint dwEditLocksRemaining )
        {
            return VSConstants.S_OK;
        }

        int IVsRunningDocTableEvents.OnBeforeLastDocumentUnlock( uint docCookie, uint dwRDTLockType, uint dwReadLocksRemaining, uint dwEditLocksRemaining )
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
            TraceUtility.TraceInformation("OnBeforeDocumentWindowShow");

            // Every show discards the cache and rebuilds it from the current window frames, and
            // documents reloaded this way raise no DocumentAdded. Only a cookie that is still
            // absent afterwards is added with notification.
            this.InvalidateCollection();
            this.LoadDocuments();

            // Null when the running document table gives no hierarchy or path, and such documents
            // are ignored.
            DocumentInfo documentInfo = this.GetOrAddDocumentInfo( docCookie, frame );
            if ( documentInfo == null )
                return VSConstants.S_OK;

            if (documentInfo.TextBuffer == null)
                return VSConstants.S_OK;

            // The reference's DocumentInfo is filled only when it is empty, so a buffer already
            // linked to a document keeps its first association.
            DocumentInfoReference reference = DocumentInfoReference.Get( documentInfo.TextBuffer, documentInfo );
            if ( reference != null )
            {
                if ( reference.DocumentInfo == null )
                    reference.DocumentInfo = documentInfo;
            }

            // A positive flag marks the first display of this window, so DocumentOpened fires once
            // per window and not on each re-show.
            if ( fFirstShow > 0 )
            {
                this.OnDocumentOpened( documentInfo );
            }


            return VSConstants.S_OK;
        }

        /// <summary>
        /// Only the path and hierarchy are passed back; the flags, lock counts, item id and doc
        /// data are read and then discarded.
        /// </summary>
        private void GetDocumentProperties( uint docCookie, out IVsHierarchy hierarchy, out string path )
        {
            uint itemID, flags, readLocks, editLocks;
            IntPtr docData;
            this.runningDocumentTable.GetDocumentInfo( docCookie, out flags, out readLocks, out editLocks,
                                                       out path, out hierarchy, out itemID, out docData );
        }


        int IVsRunningDocTableEvents.OnAfterDocumentWindowHide( uint docCookie, IVsWindowFrame frame )
        {
            TraceUtility.TraceInformation("OnAfterDocumentWindowHide");

            // Example: after frame F is hidden and its document removed, a second hide for F
            // returns here. Hiding another frame G that held a cached document replaces the
            // remembered frame.
            if (this.lastClosedFrame == frame)
                return VSConstants.S_OK;

            DocumentInfo removedDocument;
            // A document closes only if its cookie was cached. TryRemoveDocument raises
            // DocumentRemoved, and DocumentClosed is raised after it here.
            if ( this.TryRemoveDocument( docCookie, out removedDocument ) )
            {
                this.lastClosedFrame = frame;
                this.OnDocumentClosed( removedDocument );
            }

            return VSConstants.S_OK;
        }

        /// <summary>
        /// The cache must already be loaded because documents is dereferenced directly.
        /// OnBeforeDocumentWindowShow calls LoadDocuments first.
        /// </summary>
        private DocumentInfo GetOrAddDocumentInfo( uint docCookie, IVsWindowFrame frame )
        {
            DocumentInfo documentInfo;
            if ( this.documents.TryGetValue( docCookie, out documentInfo ) )
                return documentInfo;

            // Create the document.
            documentInfo = CreateDocumentInfo( docCookie, frame);

            // Add the document.
            if ( documentInfo != null )
                this.AddDocument( docCookie, documentInfo, notify: true );

            return documentInfo;
        }

        private DocumentInfo CreateDocumentInfo( uint docCookie, IVsWindowFrame frame )
        {
            IVsHierarchy hierarchy;
            string path;
            this.GetDocumentProperties( docCookie, out hierarchy, out path );


            if ( hierarchy == null || path == null )
                return null;

            // Reading the lazy Value creates the language adapter factory the first time a
            // document is built.
            return DocumentInfo.CreateDocumentInfo(site, frame, hierarchy, this.languageAdapterFactory.Value, path, docCookie);
        }

        #endregion

        void IPackageExtensionService.OnIdeInitialized()
        {

        }

        /// <summary>
        /// Add, remove, directory and source-control notifications are acknowledged without
        /// changing the cache.
        /// </summary>
        int IVsTrackProjectDocumentsEvents2.OnQueryAddFiles( IVsProject pProject, int cFiles, string[] rgpszMkDocuments, VSQUERYADDFILEFLAGS[] rgFlags, VSQUERYADDFILERESULTS[] pSummaryResult, VSQUERYADDFILERESULTS[] rgResults )
        {
            return VSConstants.S_OK;
        }

        int IVsTrackProjectDocumentsEvents2.OnAfterAddFilesEx( int cProjects, int cFiles, IVsProject[] rgpProjects, int[] rgFirstIndices, string[] rgpszMkDocuments, VSADDFILEFLAGS[] rgFlags )
        {
            return VSConstants.S_OK;
        }

        int IVsTrackProjectDocumentsEvents2.OnAfterAddDirectoriesEx( int cProjects, int cDirectories, IVsProject[] rgpProjects, int[] rgFirstIndices, string[] rgpszMkDocuments, VSADDDIRECTORYFLAGS[] rgFlags )
        {
            return VSConstants.S_OK;
        }

        int IVsTrackProjectDocumentsEvents2.OnAfterRemoveFiles( int cProjects, int cFiles, IVsProject[] rgpProjects, int[] rgFirstIndices, string[] rgpszMkDocuments, VSREMOVEFILEFLAGS[] rgFlags )
        {
            return VSConstants.S_OK;
        }

        int IVsTrackProjectDocumentsEvents2.OnAfterRemoveDirectories( int cProjects, int cDirectories, IVsProject[] rgpProjects, int[] rgFirstIndices, string[] rgpszMkDocuments, VSREMOVEDIRECTORYFLAGS[] rgFlags )
        {
            return VSConstants.S_OK;
        }

        /// <summary>
        /// The cached DocumentInfo objects carry paths that a rename can change, so the cache is
        /// dropped and rebuilt on the next GetDocuments call or window show.
        /// </summary>
        int IVsTrackProjectDocumentsEvents2.OnQueryRenameFiles( IVsProject pProject, int cFiles, string[] rgszMkOldNames, string[] rgszMkNewNames, VSQUERYRENAMEFILEFLAGS[] rgFlags, VSQUERYRENAMEFILERESULTS[] pSummaryResult, VSQUERYRENAMEFILERESULTS[] rgResults )
        {
            this.InvalidateCollection();

            return VSConstants.S_OK;
        }

        /// <summary>
        /// Invalidated again once the rename is done, so a rebuild between the query and the rename
        /// does not leave the old paths cached.
        /// </summary>
        int IVsTrackProjectDocumentsEvents2.OnAfterRenameFiles( int cProjects, int cFiles, IVsProject[] rgpProjects, int[] rgFirstIndices, string[] rgszMkOldNames, string[] rgszMkNewNames, VSRENAMEFILEFLAGS[] rgFlags )
        {
            this.InvalidateCollection();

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


        /// <summary>
        /// The indexer overwrites any entry with the same cookie. LoadDocuments passes notify as
        /// false, so a bulk reload raises no DocumentAdded.
        /// </summary>
        private void AddDocument(uint docCookie, [Required] DocumentInfo document, bool notify)
        {
            this.documents[docCookie] = document;

            if (notify)
            {
                if (DocumentAdded == null)
                    return;
                DocumentAdded(this, new DocumentEventArgs(document));
            }
        }
        
        /// <summary>
        /// Returns false without raising anything when the cache is stale or the cookie is unknown,
        /// so a hide that arrives while the cache is null reports no close.
        /// </summary>
        private bool TryRemoveDocument(uint docCookie, out DocumentInfo removedDocument)
        {
            removedDocument = null;
            if (this.documents == null || !this.documents.TryGetValue(docCookie, out removedDocument))
                return false;

            this.documents.Remove(docCookie);


            if (DocumentRemoved != null)
                DocumentRemoved(this, new DocumentEventArgs(removedDocument));

            return true;
        }
        
        private void OnDocumentOpened([Required] DocumentInfo document)
        {
            if (this.DocumentOpened != null)
                this.DocumentOpened(this, new DocumentEventArgs(document));
        }

        private void OnDocumentClosed([Required] DocumentInfo document)
        {
            if (this.DocumentClosed != null)
                this.DocumentClosed(this, new DocumentEventArgs(document));
        }

        /// <summary>
        /// Dropping the dictionary instead of clearing it raises no DocumentRemoved for the
        /// discarded entries. Listeners learn of the change only through
        /// DocumentsCollectionChanged.
        /// </summary>
        private void InvalidateCollection()
        {
            this.documents = null;

            if ( this.DocumentsCollectionChanged != null )
                this.DocumentsCollectionChanged( this, EventArgs.Empty);
        }
        
        /// <summary>
        /// Returns an immutable snapshot, so later changes to the cache do not affect lists already
        /// handed out.
        /// </summary>
        [Model( Default = true )]
        internal ImmutableList<DocumentInfo> GetDocuments()
        {
            // Check if the collection is dirty.
            if (this.documents == null)
            {
                this.LoadDocuments();
            }

            return this.documents.Values.ToImmutableList();
        }


        /// <summary>
        /// Each frame whose property -4000 can be read is treated as carrying its document cookie.
        /// </summary>
        private void LoadDocuments()
        {
            this.documents = new AdvisableDictionary<uint, DocumentInfo>();

            IEnumWindowFrames windowEnumerator;
            // The buffer is sized by the IDE's window count. Next then overwrites numberOfWindows
            // with the number of frames it actually returned, and that number bounds the loop.
            uint numberOfWindows = (uint)this.ide.Windows.Count;
            IVsWindowFrame[] windowFrames = new IVsWindowFrame[numberOfWindows];

            // If the enumerator cannot be obtained, the cache stays empty but non-null, so
            // GetDocuments returns an empty list and does not reload.
            if ( this.uiShell.GetDocumentWindowEnum( out windowEnumerator ) == VSConstants.S_OK )
            {
                windowEnumerator.Next( numberOfWindows, windowFrames , out numberOfWindows );

                for ( uint i = 0; i < numberOfWindows; i++ )
                {
                    IVsWindowFrame windowFrame = windowFrames[i];

                    object propertyValue;

                    if ( windowFrame.GetProperty( -4000, out propertyValue ) == VSConstants.S_OK )
                    {
                        // The boxed value is unboxed as int first, because unboxing requires the
                        // exact boxed type, and the int is then converted to uint.
                        uint docCookie = (uint) (int) propertyValue;

                        DocumentInfo info = this.CreateDocumentInfo( docCookie, windowFrame );
                        if ( info != null )
                            this.AddDocument( docCookie, info, notify: false );
                    }

                }
            }
        }

        /// <summary>
        /// Each subscription is released only if its cookie is nonzero, and the cookie is reset
        /// afterwards, so a second Dispose does nothing.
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
