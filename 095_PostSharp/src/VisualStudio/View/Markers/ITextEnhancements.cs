using System;
using Microsoft.VisualStudio.Text;
using PostSharp.VisualStudio.Model.Code;

namespace PostSharp.VisualStudio.View.Markers
{
    /// <summary>
    /// Overall manager for <see cref="QuickArchMode"/> extensions that marks our structural elements and reflect
    /// them in the document map as well. Tracks changed documents and re-iterates all of the code elements.
    /// </summary>
    public interface ITextEnhancements
    {
        void GetEnhancedCodeElementAtPosition( int position,
                                                      out EnhancedCodeElement enhancedCodeElement,
                                                      out ITrackingSpan trackingSpan);

        /// <summary>
        /// Event triggered when the codebase of a given text view has changed and need to be rescanned.
        /// </summary>
        event EventHandler Changed;
    }
}
