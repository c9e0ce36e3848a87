/*
 * Exports a provider through MEF so the editor can ask it for quick actions on buffers of the
 * Roslyn content type, answering each request with a new source tied to that buffer and view.
 */
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Composition;

using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.View.SuggestedActions
{

    [Export(typeof(ISuggestedActionsSourceProvider))]
    [Name("PostSharp Quick Actions")]
    [ContentType("Roslyn Languages")]
    [Order]
    [Immutable]
    internal class PostSharpSuggestedActionSourceProvider : ISuggestedActionsSourceProvider
    {
        /// <summary>
        /// The provider keeps no fields, so every call returns a separate source object.
        /// </summary>
        public ISuggestedActionsSource CreateSuggestedActionsSource(ITextView textView, ITextBuffer textBuffer)
        {
            // Passes the buffer first and the view second, the reverse of this method's parameter
            // order.
            return new SuggestedActionSource(textBuffer, textView);
        }
    }
}
