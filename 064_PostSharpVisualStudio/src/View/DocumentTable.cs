/*
 * Tracks the IDE's editor document windows by subscribing to running document table events and
 * mapping each window frame to a DocumentInfo through the language adapter factory. A window shown
 * for the first time raises DocumentOpened, and a hidden window raises DocumentClosed. Both events
 * discard the cached list, which Documents rebuilds lazily from the shell's document-window
 * enumeration. The subscription made in the constructor stays active until Dispose releases it
 * with the stored cookie.
 */
namespace PostSharp.VisualStudio.View
{
    using System;
    using System.Collections.Generic;
    using Microsoft.VisualStudio;
    using Microsoft.VisualStudio.Shell.Interop;
    using PostSharp.VisualStudio.Model.Code;
    using PostSharp.VisualStudio.Services;
    using EnvDTE80;

    internal class DocumentTable : IVsRunningDocTableEvents, IDisposable
    {
        private readonly DTE2 ide;
        private readonly IVsUIShell uiShell;
        /// <summary>
        /// Lazily built list of open documents; set to null whenever a window is shown or hidden,
        /// so the next read of Documents rebuilds it.
        /// </summary>
        private List<DocumentInfo> cachedDocList;
        /// <summary>
        /// Frame from the most recent hide notification, used to ignore repeated hide calls for the
        /// same frame.
        /// </summary>
        private IVsWindowFrame lastClosedFrame;
        /// <summary>
        /// Cookie returned by AdviseRunningDocTableEvents; zero means no subscription is held,
        /// which Dispose relies on.
        /// </summary>
        private uint documentAdviceCookie;
        private readonly IServiceProvider site;
        private readonly ILanguageAdapterFactory languageAdapterFactory;

        private readonly IVsRunningDocumentTable runningDocumentTable;


        public DocumentTable(IServiceProvider site)
        {
            this.site = site;
            this.site.GetService(out this.languageAdapterFactory);
            this.ide = (DTE2)this.site.GetServiceChecked(typeof(SDTE));
            this.uiShell = (IVsUIShell)this.site.GetServiceChecked(typeof(SVsUIShell));

            this.runningDocumentTable = (IVsRunningDocumentTable)site.GetServiceChecked(typeof(SVsRunningDocumentTable));
            // Registers this object for document events; a failing HRESULT becomes an exception,
            // and the cookie must be kept so Dispose can unadvise.
            ExceptionHandler.ThrowOnFailure(this.runningDocumentTable.AdviseRunningDocTableEvents(this, out this.documentAdviceCookie), "IVSRunningDocumentTable.AdviseRunningDocTableEvents");
        }

        #region IVsRunningDocTableEvents Members

        /// <summary>
        /// The lock, save and attribute notifications are acknowledged with S_OK and otherwise
        /// ignored; only window show and hide events are acted on.
        /// </summary>
        [ExceptionHandler]
        int IVsRunningDocTableEvents.OnAfterFirstDocumentLock(uint docCookie, uint dwRdtLockType, uint dwReadLocksRemaining, uint dwEditLocksRemaining)
        {
            return VSConstants.S_OK;
        }

        [ExceptionHandler]
        int IVsRunningDocTableEvents.OnBeforeLastDocumentUnlock(uint docCookie, uint dwRdtLockType, uint dwReadLocksRemaining, uint dwEditLocksRemaining)
        {
            return VSConstants.S_OK;
        }

        [ExceptionHandler]
        int IVsRunningDocTableEvents.OnAfterSave(uint docCookie)
        {
            return VSConstants.S_OK;
        }

        [ExceptionHandler]
        int IVsRunningDocTableEvents.OnAfterAttributeChange(uint docCookie, uint grfAttribs)
        {
            return VSConstants.S_OK;
        }

        [ExceptionHandler]
        int IVsRunningDocTableEvents.OnBeforeDocumentWindowShow(uint docCookie, int fFirstShow, IVsWindowFrame pFrame)
        {
            System.Diagnostics.Trace.TraceInformation("OnBeforeDocumentWindowShow");
            // The cache is invalidated before the frame check, so even windows that yield no
            // DocumentInfo force a rebuild.
            cachedDocList = null;
            DocumentInfo doc = DocumentInfo.GetDocumentInfo(pFrame, this.languageAdapterFactory);
            if (doc == null)
                return VSConstants.S_OK;

            // fFirstShow is nonzero only on a window's first appearance, so later activations of
            // the same window do not raise DocumentOpened again.
            if (DocumentOpened != null && fFirstShow > 0)
            {
                DocumentOpened(this, new DocumentEventArgs(doc));
            }

            return VSConstants.S_OK;
        }


        [ExceptionHandler]
        int IVsRunningDocTableEvents.OnAfterDocumentWindowHide(uint docCookie, IVsWindowFrame pFrame)
        {
            System.Diagnostics.Trace.TraceInformation("OnAfterDocumentWindowHide");

            // A second hide of the same frame returns early, without clearing the cache or raising
            // DocumentClosed twice.
            if (lastClosedFrame == pFrame)
                return VSConstants.S_OK;

            cachedDocList = null;
            lastClosedFrame = pFrame;
            DocumentInfo doc = DocumentInfo.GetDocumentInfo(pFrame, this.languageAdapterFactory);
            if (doc == null)
                return VSConstants.S_OK;

            if (DocumentClosed != null)
            {
                DocumentClosed(this, new DocumentEventArgs(doc));
            }

            return VSConstants.S_OK;
        }

        #endregion

        #region IDocumentTable Members
        public IList<DocumentInfo> Documents
        {
            get
            {
                // Without the DTE object no list can be built, so callers get null.
                if (this.ide == null)
                    return null;

                if ( this.cachedDocList != null )
                    return this.cachedDocList;

                // GetDocumentList returns null when the shell enumeration fails; the cache then
                // stays null and the next read retries.
                this.cachedDocList = GetDocumentList();
                return this.cachedDocList;
            }
        }

        [RequireGuiThread]
        private List<DocumentInfo> GetDocumentList()
        {
            IEnumWindowFrames frameEnumerator;

            // The DTE window count sizes the buffer; Next fills at most that many frames and
            // overwrites nFrames with the number actually returned, e.g. 12 windows but 3 document
            // frames leaves nFrames at 3.
            uint nFrames = (uint)this.ide.Windows.Count;
            IVsWindowFrame[] windowFrames = new IVsWindowFrame[nFrames];

            List<DocumentInfo> docList = new List<DocumentInfo>();
            if (this.uiShell.GetDocumentWindowEnum(out frameEnumerator) == VSConstants.S_OK)
            {
                frameEnumerator.Next(nFrames, windowFrames, out nFrames);
                for (uint i = 0; i < nFrames; i++)
                {
                    IVsWindowFrame frame = windowFrames[i];
                    DocumentInfo doc = DocumentInfo.GetDocumentInfo(frame, this.languageAdapterFactory);
                    // Frames that are not recognized documents, or that lack a window or the
                    // window's document, are left out.
                    if (doc != null && doc.Window != null && doc.Window.Document != null)
                        docList.Add(doc);
                }
                return docList;
            }
            return null;
        }
        #endregion

        #region IDisposable Members

        [RequireGuiThread]
        public void Dispose()
        {
            // Unadvising only with a nonzero cookie and then zeroing it makes repeated Dispose
            // calls do nothing.
            if (this.documentAdviceCookie != 0)
            {
                ExceptionHandler.ThrowOnFailure(this.runningDocumentTable.UnadviseRunningDocTableEvents(this.documentAdviceCookie),
                            "IVsRunningDocumentTable.UnadviseRunningDocTableEvents failed.");
                this.documentAdviceCookie = 0;
            }
        }

        #endregion

        #region IDocumentTable Members

        public event EventHandler<DocumentEventArgs> DocumentOpened;

        public event EventHandler<DocumentEventArgs> DocumentClosed;

        #endregion
    }
}
