using System.Threading;
using System.Threading.Tasks;
using Microsoft.Build.Evaluation;
using PostSharp.Patterns.Contracts;
using PostSharp.VisualStudio.Services.Locator;

namespace PostSharp.VisualStudio.View;

internal interface IThemeService : IAsyncInitializedService
{
    /// <summary>
    /// Updates styles and size of a control such that it matches the current VS color theme and DPI.
    /// </summary>
    Task ApplyThemeAsync(global::System.Windows.Forms.Control control, bool scaleDimension, CancellationToken cancellationToken);

    /// <summary>
    /// Gets the zoom level of a <em>Windows Form</em>.
    /// </summary>        
    /// <param name="hWnd">The <see cref="HWND"/> of any control on the target <em>Windows Form</em>.</param>
    /// <param name="scaleX">Receives the horizontal zoom level.</param>
    /// <param name="scaleY">Receives the vertical zoom level.</param>
    /// <returns>true if scale has been successfully retrieved.</returns>
    bool TryGetScale(nint hWnd, out double scaleX, out double scaleY);
}
