/*
 * Tracks open document windows through running document table notifications. The constructor
 * subscribes, and Dispose unsubscribes using the cookie the subscription returned. When a window
 * is shown for the first time or hidden, the frame is turned into a DocumentInfo through the
 * language adapter factory, and DocumentOpened or DocumentClosed is raised; frames that yield no
 * DocumentInfo raise nothing. Both notifications clear a cached list, which Documents rebuilds
 * lazily by enumerating the shell's document window frames.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services;
using EnvDTE80;

namespace PostSharp.VisualStudio.View
{
    /// <summary>
    /// Maintains a syncronized list of opened documents.
    /// </summary>
    internal class DocumentTable : IVsRunningDocTableEvents, IDisposable
    {
        private readonly EnvDTE80.DTE2 ide;
        private readonly IVsUIShell uiShell;
        /// <summary>
        /// A null value means the list is stale; the show and hide callbacks reset it and the
        /// Documents getter rebuilds it.
        /// </summary>
        private List<DocumentInfo> cachedDocList;
        /// <summary>
        /// The frame from the most recent hide notification, used to skip a repeated hide for that
        /// same frame.
        /// </summary>
        private IVsWindowFrame lastClosedFrame;
        /// <summary>
        /// This is nonzero while subscribed, and Dispose checks it so that it unadvises only once.
        /// </summary>
        private uint documentAdviceCookie;
        private readonly IServiceProvider site;
        private readonly ILanguageAdapterFactory languageAdapterFactory;
        private readonly IVsRunningDocumentTable runningDocumentTable;

        public event EventHandler<DocumentEventArgs> DocumentOpened;
        public event EventHandler<DocumentEventArgs> DocumentClosed;

        public DocumentTable( IServiceProvider site )
        {
            this.site = site;

            // Get the language adapter factory.
            ServiceProviderHelper.GetService( this.site, out languageAdapterFactory );

            // Initialize our data members.
            ide = (EnvDTE80.DTE2)
                  ServiceProviderHelper.GetServiceChecked( this.site, typeof( SDTE ) );
            uiShell = (IVsUIShell)
                      ServiceProviderHelper.GetServiceChecked( this.site, typeof( SVsUIShell ) );

            // Initialize the running document table.
            runningDocumentTable =
                (IVsRunningDocumentTable)ServiceProviderHelper.GetServiceChecked( this.site,
                                                                                  typeof(
                                                                                      SVsRunningDocumentTable ) );
            // Advising comes last, so any callback finds the factory and services already
            // assigned; the cookie returned here is what Dispose passes back.
            ExceptionHandler.ThrowOnFailure(
                runningDocumentTable.AdviseRunningDocTableEvents( this, out documentAdviceCookie ),
                "IVSRunningDocumentTable.AdviseRunningDocTableEvents" );
        }

        #region IVsRunningDocTableEvents 

        /// <summary>
        /// This callback and the three after it return 0 (S_OK) and ignore the notification,
        /// because only window show and hide affect the table.
        /// </summary>
        [ExceptionHandler]
        int IVsRunningDocTableEvents.OnAfterFirstDocumentLock( uint docCookie, uint dwRdtLockType,
                                                               uint dwReadLocksRemaining,
                                                               uint dwEditLocksRemaining )
        {
            return 0;
        }

        [ExceptionHandler]
        int IVsRunningDocTableEvents.OnBeforeLastDocumentUnlock( uint docCookie,
                                                                 uint dwRdtLockType,
                                                                 uint dwReadLocksRemaining,
                                                                 uint dwEditLocksRemaining )
        {
            return 0;
        }

        [ExceptionHandler]
        int IVsRunningDocTableEvents.OnAfterSave( uint docCookie )
        {
            return 0;
        }

        [ExceptionHandler]
        int IVsRunningDocTableEvents.OnAfterAttributeChange( uint docCookie, uint grfAttribs )
        {
            return 0;
        }

        // Fires the DocumentOpened event.
        [ExceptionHandler]
        int IVsRunningDocTableEvents.OnBeforeDocumentWindowShow( uint docCookie, int fFirstShow,
                                                                 IVsWindowFrame pFrame )
        {
            // The cache is cleared before the null check, so even a frame with no DocumentInfo
            // invalidates the list.
            cachedDocList = null;

            DocumentInfo document = DocumentInfo.GetDocumentInfo( pFrame, languageAdapterFactory );
            if ( document == null )
            {
                return 0;
            }

            // Requiring fFirstShow > 0 means a window that is shown again does not raise
            // DocumentOpened a second time.
            if ( DocumentOpened != null && fFirstShow > 0 )
            {
                DocumentOpened( this, new DocumentEventArgs( document ) );
            }

            return 0;
        }

        // Fires the DocumentClosed event.
        [ExceptionHandler]
        int IVsRunningDocTableEvents.OnAfterDocumentWindowHide( uint docCookie, IVsWindowFrame pFrame )
        {
            // We are not sure the event is fired once per notification when the document window is
            // closed, so we test whether this is a new notification.
            if ( lastClosedFrame == pFrame )
            {
                return 0;
            }

            // Skip some events.
            cachedDocList = null;
            // The frame is recorded before the null check, so a repeated hide is skipped even when
            // the frame gave no document. Only the last frame is remembered, so hides that
            // alternate between two frames are not filtered.
            lastClosedFrame = pFrame;

            DocumentInfo document = DocumentInfo.GetDocumentInfo( pFrame, languageAdapterFactory );
            if ( document == null )
            {
                return 0;
            }

            if ( DocumentClosed != null )
            {
                DocumentClosed( this, new DocumentEventArgs( document ) );
            }

            return 0;
        }

        #endregion

        /// <summary>
        /// Gets the list of open documents.
        /// </summary>
        /// <value>The list of <see cref="DocumentInfo"/> objects for open documents.</value>
        public IList<DocumentInfo> Documents
        {
            get
            {
                // Without a DTE the getter returns null, so callers must handle a null list.
                if ( ide == null )
                {
                    return null;
                }

                // Between show and hide notifications, the same list instance is returned without
                // enumerating again.
                if ( cachedDocList != null )
                {
                    return cachedDocList;
                }

                // If GetDocumentList returns null, the cache stays null, and the next call
                // enumerates again.
                cachedDocList = GetDocumentList();
                return cachedDocList;
            }
        }

        /// <summary>
        /// Gets the list of open documents.
        /// </summary>
        [RequireGuiThread]
        private List<DocumentInfo> GetDocumentList()
        {
            // The DTE window count sizes the frame buffer and caps how many frames Next fetches;
            // actual reports how many were filled.
            uint count = (uint)ide.Windows.Count;
            uint actual;

            IVsWindowFrame[] frames = new IVsWindowFrame[count];
            List<DocumentInfo> docInfoList = new List<DocumentInfo>();
            IEnumWindowFrames enumWindowFrames;
            // If the shell cannot supply the enumerator, the method returns null rather than an
            // empty list.
            if ( uiShell.GetDocumentWindowEnum( out enumWindowFrames ) == VSConstants.S_OK )
            {
                enumWindowFrames.Next( count, frames, out actual );

                for ( uint iWindow = 0; iWindow < actual; iWindow++ )
                {
                    IVsWindowFrame frame = frames[iWindow];

                    DocumentInfo document = DocumentInfo.GetDocumentInfo( frame, languageAdapterFactory );
                    // A document is kept only when both its window and that window's document
                    // exist.
                    if ( document != null && document.Window != null &&
                         document.Window.Document != null )
                    {
                        docInfoList.Add( document );
                    }
                }
                return docInfoList;
            }
            else
            {
                return null;
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Releases the current instance.
        /// </summary>
        [RequireGuiThread]
        public void Dispose()
        {
            // The zero check makes a repeated Dispose a no-op; the cookie is cleared only after
            // the unadvise call.
            if ( documentAdviceCookie != 0 )
            {
                ExceptionHandler.ThrowOnFailure(
                    runningDocumentTable.UnadviseRunningDocTableEvents( documentAdviceCookie ),
                    "IVsRunningDocumentTable.UnadviseRunningDocTableEvents failed." );
                documentAdviceCookie = 0;
            }
        }

        #endregion
    }
}
