/*
 * Holds five on/off editor display switches as auto-properties, inherits from Options and is
 * exposed through IEditorOptions.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.Configuration
{
    /// <summary>
    /// PostSharp's Synchronized aspect controls how threads access these properties.
    /// </summary>
    [Synchronized]
    internal class EditorOptions : Options, IEditorOptions
    {
        public bool ShowTextMarkers { get; set; }

        public bool ShowSmartTags { get; set; }

        public bool ShowTooltips { get; set; }

        public bool ShowAssistant { get; set; }

        public bool ShowDiagnostics { get; set; }
    }
}
