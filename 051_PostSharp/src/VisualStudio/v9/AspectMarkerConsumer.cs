/*
 * Acts as the editor text-marker client for one enhanced code element in a document. When the
 * editor asks for tip text, it shows its own tooltip at the mouse position instead of supplying
 * text. Dispose invalidates the marker attached through SetMarker and detaches this client from
 * it. The other callbacks do nothing or return fixed results.
 */
using System;
using System.Windows.Forms;
using Microsoft.VisualStudio.TextManager.Interop;
using PostSharp.Aspects;
using PostSharp.VisualStudio.Model.Code;
#pragma warning disable 618
namespace PostSharp.VisualStudio.v9
{
    class AspectMarkerConsumer : IVsTextMarkerClient
    {
        readonly IServiceProvider site;
        IVsTextLineMarker textLineMarker;
        readonly DocumentInfo documentInfo;



        public AspectMarkerConsumer(IServiceProvider site, EnhancedCodeElement enhancedCodeElement, DocumentInfo documentInfo)
        {
            this.site = site;
            this.EnhancedCodeElement = enhancedCodeElement;
            this.documentInfo = documentInfo;
        }

        public EnhancedCodeElement EnhancedCodeElement { get; private set; }

        /// <summary>
        /// Must be called before Dispose, which throws if no marker has been set.
        /// </summary>
        public void SetMarker( IVsTextLineMarker textLineMarker )
        {
            this.textLineMarker = textLineMarker;
        }

        void IVsTextMarkerClient.MarkerInvalidated()
        {
            }

        [ExceptionHandler]
        int IVsTextMarkerClient.GetTipText(IVsTextMarker pMarker, string[] pbstrText)
        {
            // Uses screen cursor coordinates and leaves pbstrText unfilled, so the tooltip is the
            // only thing displayed.
            ToolTipControl.Display(this.site, this.documentInfo, System.Windows.Forms.Cursor.Position.X, System.Windows.Forms.Cursor.Position.Y, this.EnhancedCodeElement);

            return 0;
        }

        [ExceptionHandler]
        void IVsTextMarkerClient.OnBufferSave(string pszFileName)
        {
            
        }

        [ExceptionHandler]
        void IVsTextMarkerClient.OnBeforeBufferClose()
        {
            
        }

        [ExceptionHandler]
        int IVsTextMarkerClient.GetMarkerCommandInfo(IVsTextMarker pMarker, int iItem, string[] pbstrText, uint[] pcmdf)
        {
            // Returns 1 (S_FALSE) without filling pbstrText or pcmdf.
            return 1;
        }

        [ExceptionHandler]
        int IVsTextMarkerClient.ExecMarkerCommand(IVsTextMarker pMarker, int iItem)
        {
            return 1;
        }

        [ExceptionHandler]
        void IVsTextMarkerClient.OnAfterSpanReload()
        {
            
        }

        [ExceptionHandler]
        int IVsTextMarkerClient.OnAfterMarkerChange(IVsTextMarker pMarker)
        {
            return 0;
        }

        /// <summary>
        /// Invalidates the marker before detaching from it, then clears the field, so a second call
        /// throws InvalidOperationException.
        /// </summary>
        public void Dispose()
        {
            if (this.textLineMarker == null)
                throw new InvalidOperationException();
            
            this.textLineMarker.Invalidate();
            this.textLineMarker.UnadviseClient();
            this.textLineMarker = null;

        }
    }
}
