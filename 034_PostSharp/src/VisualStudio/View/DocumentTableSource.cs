/*
 * Keeps a table of the documents shown in Visual Studio editor windows, keyed by
 * running-document-table cookie, and reports changes through events. InitializeAsync subscribes to
 * running-document-table events, project-document events and the workspace SolutionUpdated event.
 * When a window is shown, its document entry is found or created and DocumentOpened is raised on
 * first show. When a window is hidden, the entry is removed and DocumentClosed is raised. Project
 * file changes and solution updates drop the whole table by setting it to null, then queue a
 * rebuild that enumerates the open document frames and raises DocumentCollectionLoaded with a
 * snapshot.
 */
namespace PostSharp.VisualStudio.View
{
    using EnvDTE80;
    using Microsoft.VisualStudio;
    using Microsoft.VisualStudio.Editor;
    using Microsoft.VisualStudio.Shell.Interop;
    using Microsoft.VisualStudio.TextManager.Interop;
    using PostSharp.Patterns.Collections;
    using PostSharp.Extensibility;
    using PostSharp.Patterns.Contracts;
    using PostSharp.Patterns.Diagnostics;
    using PostSharp.Patterns.Model;
    using PostSharp.Patterns.Threading;
    using PostSharp.Settings;
    using PostSharp.Settings.ErrorHandling;
    using PostSharp.VisualStudio.Model.Code;
    using PostSharp.VisualStudio.Model.ProjectSystem;
    using PostSharp.VisualStudio.Services;
    using PostSharp.VisualStudio.Services.Language;
    using System;
    using System.Collections.Immutable;
    using System.Threading;
    using System.Threading.Tasks;

    [HasInherited]
    [ThreadAffine]
    [ExplicitException]
    internal partial class DocumentTableSource : AsyncInitializedObject, IVsRunningDocTableEvents, IVsTrackProjectDocumentsEvents2
    {
        /// <summary>
        /// Null while the table is unloaded or invalidated. Entries are written only by AddDocument
        /// and removed only by TryRemoveDocument or by dropping the whole dictionary.
        /// </summary>
        [Child(ItemsRelationship = RelationshipKind.Reference)] 
        private AdvisableDictionary<uint, PsDocumentInfo> documents;
        
        [Reference]
        private DTE2 ide;
        
        [Reference]
        private IVsUIShell uiShell;
        
        [Reference]
        private IVsTrackProjectDocuments2 trackProjectDocuments;
        
        [Reference]
        private ILanguageService languageService;
        
        [Reference]
        private IVsRunningDocumentTable runningDocumentTable;
        
        [Reference]
        private IWorkspaceService workspaceService;
        
        [Reference]
        private IVsEditorAdaptersFactoryService editorAdaptersFactoryService;

        /// <summary>
        /// Zero means the running document table is not advised; Dispose checks this before
        /// unadvising.
        /// </summary>
        private uint documentAdviceCookie;
        private uint trackProjectDocumentsCookie;
        
        /// <summary>
        /// The frame whose hide last removed a document; a later hide callback for that same frame
        /// is ignored.
        /// </summary>
        [Reference]
        private IVsWindowFrame lastClosedFrame;

        /// <summary>
        /// Both advise calls pass this object as the sink, and ThrowOnFailure turns a failed
        /// HRESULT into an exception, so a failed advise stops initialization before later
        /// subscriptions run. The work is synchronous, so a completed task is returned.
        /// </summary>
        protected override Task InitializeAsync(CancellationToken cancellationToken)
        {
            // register with running document table for open/closed/saved events
            ExceptionHandler.ThrowOnFailure(
                this.runningDocumentTable.AdviseRunningDocTableEvents(this, out uint cookie), 
                "IVSRunningDocumentTable.AdviseRunningDocTableEvents");
            // The cookie is stored so Dispose can unadvise; the same local is reused as the out
            // argument for the second advise.
            this.documentAdviceCookie = cookie;

            ExceptionHandler.ThrowOnFailure(
                this.trackProjectDocuments.AdviseTrackProjectDocumentsEvents(this, out cookie),
                "IVsTrackProjectDocuments2.AdviseTrackProjectDocumentsEvents");
            this.trackProjectDocumentsCookie = cookie;

            this.workspaceService.SolutionUpdated += this.OnSolutionUpdated;

            return Task.CompletedTask;
        }
        
        /// <summary>
        /// Dispatched to the object's thread; invalidating first means listeners see
        /// DocumentCollectionInvalidated before the reload raises DocumentCollectionLoaded.
        /// </summary>
        [Trace( AttributeExclusion = true )]
        [Dispatched]
        private void OnSolutionUpdated( object sender, EventArgs e )
        {
            this.InvalidateCollection();
            this.BeginDocumentsLoading();
        }

        /// <summary>
        /// This and the next three running-document-table callbacks return 0 (S_OK) without acting;
        /// only window show and hide change the table.
        /// </summary>
        int IVsRunningDocTableEvents.OnAfterFirstDocumentLock(uint docCookie, uint dwRdtLockType, uint dwReadLocksRemaining, uint dwEditLocksRemaining)
        {
            return 0;
        }

        int IVsRunningDocTableEvents.OnBeforeLastDocumentUnlock(uint docCookie, uint dwRdtLockType, uint dwReadLocksRemaining, uint dwEditLocksRemaining)
        {
            return 0;
        }

        int IVsRunningDocTableEvents.OnAfterSave(uint docCookie)
        {
            return 0;
        }

        int IVsRunningDocTableEvents.OnAfterAttributeChange(uint docCookie, uint grfAttribs)
        {
            return 0;
        }

        /// <summary>
        /// Ensures the shown document has an entry, links its text buffer to that entry, and raises
        /// DocumentOpened only on first show. It returns S_OK on every path, including when no
        /// entry can be built.
        /// </summary>
        int IVsRunningDocTableEvents.OnBeforeDocumentWindowShow(uint docCookie, int fFirstShow, IVsWindowFrame frame)
        {
            TraceUtility.TraceInformation( "OnBeforeDocumentWindowShow" );

            PsDocumentInfo document = null;
           
            // While the table is unloaded, lookup is skipped so GetOrAddDocumentInfo never touches
            // a null dictionary.
            if (this.documents != null)
            {
                document = this.GetOrAddDocumentInfo( docCookie, frame );
            }

            // Reached when the table was unloaded or the running document table returned no
            // hierarchy or path; the table is rebuilt synchronously and the lookup retried.
            if (document == null)
            {
                this.InvalidateCollection();

                // A load aborts when the table is invalidated mid-enumeration; a background load
                // has then been queued, so this callback gives up.
                if ( !this.TryEnsureDocumentsLoaded() )
                    return VSConstants.S_OK;

                // If the enumeration already added this frame's document, the existing entry is
                // returned; otherwise a new one is created and added with DocumentAdded raised.
                document = this.GetOrAddDocumentInfo( docCookie, frame );
            }

            if (document == null)
                return VSConstants.S_OK;

            // Documents without a text buffer stay in the table but are neither linked to a buffer
            // nor reported as opened.
            if (document.TextBuffer?.Value == null)
            {
                return VSConstants.S_OK;
            }

            var documentInfoReference = DocumentInfoReference.Get( document.TextBuffer.Value, document );
            // An existing link on the buffer is left unchanged; only an empty reference is pointed
            // at this document.
            if (documentInfoReference != null && documentInfoReference.DocumentInfo == null)
            {
                documentInfoReference.DocumentInfo = document;
            }

            // fFirstShow is non-zero only when the window is first shown, so later re-shows of the
            // same window only ensure the entry exists and do not raise DocumentOpened again.
            if ( fFirstShow > 0 )
            {
                this.OnDocumentOpened( document );
            }

            return VSConstants.S_OK;
        }
        
        /// <summary>
        /// Only the path and hierarchy are kept; the returned HRESULT is not checked, so callers
        /// test the outputs for null.
        /// </summary>
        private void GetDocumentProperties(uint docCookie, out IVsHierarchy hierarchy, out string path)
        {
            uint grfRDTFlags, dwReadLocks, dwEditLocks, itemid;
            IntPtr docData;
            this.runningDocumentTable.GetDocumentInfo(docCookie, out grfRDTFlags, out dwReadLocks, out dwEditLocks, out path, out hierarchy, out itemid, out docData);
        }

        /// <summary>
        /// Removes the document from the table and raises DocumentRemoved, then DocumentClosed.
        /// Hides for cookies that are not in the table, or while the table is unloaded, do nothing.
        /// </summary>
        int IVsRunningDocTableEvents.OnAfterDocumentWindowHide(uint docCookie, IVsWindowFrame frame)
        {
            TraceUtility.TraceInformation( "OnAfterDocumentWindowHide" );
            
            // A repeated hide for the frame that last closed a document is ignored, so it cannot
            // close another entry.
            if (this.lastClosedFrame == frame)
            {
                return VSConstants.S_OK;
            }

            if ( this.TryRemoveDocument( docCookie, out var document ) )
            {
                this.lastClosedFrame = frame;
                this.OnDocumentClosed( document );
            }
            
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Requires a loaded table. Returns the existing entry for the cookie, or creates, stores
        /// and announces a new one; returns null when no entry can be built.
        /// </summary>
        private PsDocumentInfo GetOrAddDocumentInfo(uint docCookie, IVsWindowFrame frame)
        {
            if (this.documents.TryGetValue(docCookie, out PsDocumentInfo document))
            {
                return document;
            }
            
            document = this.CreateDocumentInfo(docCookie, frame);
            if (document != null)
                this.AddDocument( docCookie, document, true );

            return document;
            
        }
        
        private PsDocumentInfo CreateDocumentInfo(uint docCookie, IVsWindowFrame frame)
        {
            this.GetDocumentProperties(docCookie, out var hierarchy, out var fileName);
            // Without both a hierarchy and a path no entry is built, and callers treat the null as
            // "not tracked".
            if (hierarchy == null || fileName == null)
            {
                return null;
            }
            
            return PsDocumentInfo.CreateDocumentInfo(
                this.editorAdaptersFactoryService,
                frame, 
                hierarchy,
                this.languageService,
                this.workspaceService,
                fileName, 
                docCookie);
        }

        /// <summary>
        /// This query callback and the other query and directory callbacks approve with S_OK and
        /// leave the result arrays untouched.
        /// </summary>
        int IVsTrackProjectDocumentsEvents2.OnQueryAddFiles(
            IVsProject pProject,
            int cFiles,
            string[] rgpszMkDocuments,
            VSQUERYADDFILEFLAGS[] rgFlags,
            VSQUERYADDFILERESULTS[] pSummaryResult,
            VSQUERYADDFILERESULTS[] rgResults)
        {
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Adding files can change which open documents belong to projects, so the table is dropped
        /// and rebuilt in the background.
        /// </summary>
        int IVsTrackProjectDocumentsEvents2.OnAfterAddFilesEx(
            int cProjects,
            int cFiles,
            IVsProject[] rgpProjects,
            int[] rgFirstIndices,
            string[] rgpszMkDocuments,
            VSADDFILEFLAGS[] rgFlags)
        {
            this.InvalidateCollection();
            this.BeginDocumentsLoading();
            return VSConstants.S_OK;
        }

        int IVsTrackProjectDocumentsEvents2.OnAfterAddDirectoriesEx(
            int cProjects,
            int cDirectories,
            IVsProject[] rgpProjects,
            int[] rgFirstIndices,
            string[] rgpszMkDocuments,
            VSADDDIRECTORYFLAGS[] rgFlags)
        {
            return VSConstants.S_OK;
        }

        int IVsTrackProjectDocumentsEvents2.OnAfterRemoveFiles(
            int cProjects,
            int cFiles,
            IVsProject[] rgpProjects,
            int[] rgFirstIndices,
            string[] rgpszMkDocuments,
            VSREMOVEFILEFLAGS[] rgFlags)
        {
            this.InvalidateCollection();
            this.BeginDocumentsLoading();
            return VSConstants.S_OK;
        }

        int IVsTrackProjectDocumentsEvents2.OnAfterRemoveDirectories(
            int cProjects,
            int cDirectories,
            IVsProject[] rgpProjects,
            int[] rgFirstIndices,
            string[] rgpszMkDocuments,
            VSREMOVEDIRECTORYFLAGS[] rgFlags)
        {
            return VSConstants.S_OK;
        }

        /// <summary>
        /// The rename query also triggers a reload before the rename happens, and
        /// OnAfterRenameFiles reloads again once names have changed.
        /// </summary>
        int IVsTrackProjectDocumentsEvents2.OnQueryRenameFiles(
            IVsProject pProject,
            int cFiles,
            string[] rgszMkOldNames,
            string[] rgszMkNewNames,
            VSQUERYRENAMEFILEFLAGS[] rgFlags,
            VSQUERYRENAMEFILERESULTS[] pSummaryResult,
            VSQUERYRENAMEFILERESULTS[] rgResults)
        {
            this.InvalidateCollection();
            this.BeginDocumentsLoading();
            return VSConstants.S_OK;
        }
        
        int IVsTrackProjectDocumentsEvents2.OnAfterRenameFiles(
            int cProjects,
            int cFiles,
            IVsProject[] rgpProjects,
            int[] rgFirstIndices,
            string[] rgszMkOldNames,
            string[] rgszMkNewNames,
            VSRENAMEFILEFLAGS[] rgFlags)
        {
            this.InvalidateCollection();
            this.BeginDocumentsLoading();
            return VSConstants.S_OK;
        }

        int IVsTrackProjectDocumentsEvents2.OnQueryRenameDirectories(
            IVsProject pProject,
            int cDirs,
            string[] rgszMkOldNames,
            string[] rgszMkNewNames,
            VSQUERYRENAMEDIRECTORYFLAGS[] rgFlags,
            VSQUERYRENAMEDIRECTORYRESULTS[] pSummaryResult,
            VSQUERYRENAMEDIRECTORYRESULTS[] rgResults)
        {
            return VSConstants.S_OK;
        }

        int IVsTrackProjectDocumentsEvents2.OnAfterRenameDirectories(
            int cProjects,
            int cDirs,
            IVsProject[] rgpProjects,
            int[] rgFirstIndices,
            string[] rgszMkOldNames,
            string[] rgszMkNewNames,
            VSRENAMEDIRECTORYFLAGS[] rgFlags)
        {
            return VSConstants.S_OK;
        }

        int IVsTrackProjectDocumentsEvents2.OnQueryAddDirectories(
            IVsProject pProject,
            int cDirectories,
            string[] rgpszMkDocuments,
            VSQUERYADDDIRECTORYFLAGS[] rgFlags,
            VSQUERYADDDIRECTORYRESULTS[] pSummaryResult,
            VSQUERYADDDIRECTORYRESULTS[] rgResults)
        {
            return VSConstants.S_OK;
        }

        int IVsTrackProjectDocumentsEvents2.OnQueryRemoveFiles(
            IVsProject pProject,
            int cFiles,
            string[] rgpszMkDocuments,
            VSQUERYREMOVEFILEFLAGS[] rgFlags,
            VSQUERYREMOVEFILERESULTS[] pSummaryResult,
            VSQUERYREMOVEFILERESULTS[] rgResults)
        {
            return VSConstants.S_OK;
        }

        int IVsTrackProjectDocumentsEvents2.OnQueryRemoveDirectories(
            IVsProject pProject,
            int cDirectories,
            string[] rgpszMkDocuments,
            VSQUERYREMOVEDIRECTORYFLAGS[] rgFlags,
            VSQUERYREMOVEDIRECTORYRESULTS[] pSummaryResult,
            VSQUERYREMOVEDIRECTORYRESULTS[] rgResults)
        {
            return VSConstants.S_OK;
        }

        int IVsTrackProjectDocumentsEvents2.OnAfterSccStatusChanged(
            int cProjects,
            int cFiles,
            IVsProject[] rgpProjects,
            int[] rgFirstIndices,
            string[] rgpszMkDocuments,
            uint[] rgdwSccStatus)
        {
            return VSConstants.S_OK;
        }

        /// <summary>
        /// The indexer overwrites any entry already stored under the cookie. Bulk loading passes
        /// notify false because DocumentCollectionLoaded reports the whole list instead.
        /// </summary>
        private void AddDocument( uint docCookie, [Required] PsDocumentInfo document, bool notify )
        {
            this.documents[docCookie] = document;

            if ( notify )
            {
                this.DocumentAdded?.Invoke( this, new DocumentEventArgs( document ) );
            }
        }

        /// <summary>
        /// Returns false with a null document when the table is unloaded or the cookie is unknown.
        /// On success the entry is removed before DocumentRemoved is raised, so handlers no longer
        /// see it in the table.
        /// </summary>
        private bool TryRemoveDocument( uint docCookie, out PsDocumentInfo removedDocument )
        {
            if ( this.documents == null || ! this.documents.TryGetValue( docCookie, out removedDocument ) )
            {
                removedDocument = null;
                return false;
            }
            else
            {
                this.documents.Remove( docCookie );
                this.DocumentRemoved?.Invoke( this, new DocumentEventArgs( removedDocument ) );
                return true;
            }
        }
        
        public event EventHandler<DocumentEventArgs> DocumentAdded;

        public event EventHandler<DocumentEventArgs> DocumentRemoved;
        
        private void OnDocumentOpened([Required] PsDocumentInfo document)
        {
            this.DocumentOpened?.Invoke( this, new DocumentEventArgs(document));
        }

        public event EventHandler<DocumentEventArgs> DocumentOpened;

        private void OnDocumentClosed([Required] PsDocumentInfo document)
        {
            this.DocumentClosed?.Invoke( this, new DocumentEventArgs( document ) );
        }
        
        public event EventHandler<DocumentEventArgs> DocumentClosed;

        /// <summary>
        /// Drops all entries at once without raising DocumentRemoved for each; listeners learn of
        /// the loss only through DocumentCollectionInvalidated.
        /// </summary>
        private void InvalidateCollection()
        {
            this.documents = null;
            this.DocumentCollectionInvalidated?.Invoke( this, EventArgs.Empty );
        }

        public event EventHandler DocumentCollectionInvalidated;

        /// <summary>
        /// Dispatched so the dictionary is read on the object's own thread; the caller receives a
        /// snapshot that later changes do not affect.
        /// </summary>
        [Dispatched]
        internal async Task<System.Collections.Generic.IReadOnlyList<PsDocumentInfo>> GetDocumentsAsync()
        {
            return this.GetDocuments();
        }

        /// <summary>
        /// Copies the current values into an immutable list; an unloaded table yields an empty list
        /// rather than null.
        /// </summary>
        private ImmutableList<PsDocumentInfo> GetDocuments()
        {
            if ( this.documents == null )
            {
                return ImmutableList<PsDocumentInfo>.Empty;
            }
            else
            {
                return this.documents.Values.ToImmutableList();
            }
        }

        /// <summary>
        /// Returns true when the table is loaded, either already or by this call, and false when a
        /// load was abandoned because the table was invalidated during enumeration.
        /// </summary>
        private bool TryEnsureDocumentsLoaded()
        {
            if (this.documents != null)
                return true;

            // Assigned before enumeration, so code reached from CreateDocumentInfo sees a loaded,
            // empty table rather than starting a nested load.
            this.documents = new AdvisableDictionary<uint, PsDocumentInfo>();

            // The IDE's window count sets how many frames are requested; document windows are a
            // subset of these windows.
            uint windowsCount = (uint) this.ide.Windows.Count;
            IVsWindowFrame[] frames = new IVsWindowFrame[windowsCount];
            if ( this.uiShell.GetDocumentWindowEnum( out var enumWindowFrames ) == VSConstants.S_OK )
            {
                // Next writes back the number of frames it returned; for example, 6 IDE windows
                // with 2 document frames requests 6 and loops twice.
                enumWindowFrames.Next( windowsCount, frames, out windowsCount );
                for ( uint i = 0; i < windowsCount; i++ )
                {
                    var frame = frames[i];
                    // Frames that do not report a document cookie are skipped.
                    if ( frame.GetProperty( (int) __VSFPROPID.VSFPROPID_DocCookie, out var docObj ) == VSConstants.S_OK )
                    {
                        // The property arrives as a boxed int, so it is unboxed as int before
                        // being cast to the uint cookie type.
                        uint docCookie = (uint) (int) docObj;
                        var document = this.CreateDocumentInfo(docCookie, frame);

                        // Only InvalidateCollection sets the table to null, so this means it ran
                        // during CreateDocumentInfo; loading stops and a fresh load is queued.
                        if (this.documents == null)
                        {
                            this.BeginDocumentsLoading();
                            return false;
                        }

                        if (document != null)
                            this.AddDocument(docCookie, document, false);
                    }
                }
            }

            // Raised once per completed load with a snapshot of every entry found, even when no
            // document windows exist.
            this.DocumentCollectionLoaded?.Invoke( this, new DocumentCollectionEventArgs( this.GetDocuments() ) );

            return true;
        }

        /// <summary>
        /// Runs the load later on the object's thread instead of inside the event that triggered
        /// it; the boolean result is discarded, because an aborted load has already queued another.
        /// </summary>
        [Trace( AttributeExclusion = true )]
        [Dispatched( IsAsync = true )]
        private void BeginDocumentsLoading()
        {
            this.TryEnsureDocumentsLoaded();
        }

        public event EventHandler<DocumentCollectionEventArgs> DocumentCollectionLoaded;

        /// <summary>
        /// Each subscription is undone only when its cookie is non-zero, and the cookie is then
        /// reset to zero, so a second Dispose does not unadvise twice.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if (this.documentAdviceCookie != 0)
            {
                ExceptionHandler.ThrowOnFailure(
                    this.runningDocumentTable.UnadviseRunningDocTableEvents(this.documentAdviceCookie), "IVsRunningDocumentTable.UnadviseRunningDocTableEvents failed.");
                this.documentAdviceCookie = 0;
            }

            if (this.trackProjectDocumentsCookie != 0)
            {
                ExceptionHandler.ThrowOnFailure( this.trackProjectDocuments.UnadviseTrackProjectDocumentsEvents( this.trackProjectDocumentsCookie ), "IVsTrackProjectDocuments2.UnadviseTrackProjectDocumentsEvents failed." );
                this.trackProjectDocumentsCookie = 0;
            }
        }
    }
}
