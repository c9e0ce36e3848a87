/*
 * Declares a lookup from a text position to the enhanced code element there and its tracking span,
 * plus a change notification.
 */
#region Using Directives
using Microsoft.VisualStudio.Shell.Interop;
using System;
using PostSharp.VisualStudio.Model.Code;
using Microsoft.VisualStudio.Text;
#endregion

namespace PostSharp.VisualStudio.View.Markers
{
    public interface ITextEnhancements
    {
        void GetEnhancedCodeElementAtPosition(int position, out EnhancedCodeElement enhancedCodeElement,
          out ITrackingSpan trackingSpan);
        event EventHandler Changed;
    }
}
