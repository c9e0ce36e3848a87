using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services.Locator;

namespace PostSharp.VisualStudio.View.Markers;

public interface ITextEnhancements
{
    /// <summary>
    /// Finds the most encapsulating <see cref="EnhancedCodeElement"/> for a given
    /// text-buffer position in an <see cref="ITextView"/>.
    /// </summary>
    /// <param name="position">A text buffer position.</param>
    /// <param name="cancellationToken">A cancellation token.</param>
    Task<(EnhancedCodeElement codeElement, ITrackingSpan span)> GetEnhancedCodeElementAtPositionAsync(int position, CancellationToken cancellationToken);

    event EventHandler Changed;
}
