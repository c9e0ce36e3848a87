/*
 * Editor display switches for text markers, smart tags, tooltips, the assistant, diagnostics and
 * the lines-of-code-saved metric.
 */
using PostSharp.VisualStudio.Services.Locator;

namespace PostSharp.VisualStudio.Services.Configuration;

public interface IEditorOptions : IOptions, IAsyncInitializedService
{
    bool ShowTextMarkers { get; set; }

    bool ShowSmartTags { get; set; }

    bool ShowTooltips { get; set; }

    bool ShowAssistant { get; set; }

    bool ShowDiagnostics { get; set; }

    // Metrics
    bool ShowLinesOfCodeSaved { get; set; }
}
