/*
 * Holds six on/off display switches for the code editor as simple field-backed properties, exposed
 * through IEditorOptions on top of the Options base class; the Synchronized threading model makes
 * PostSharp serialize access to each instance.
 */
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.Configuration
{
    /// <summary>
    /// Because of this attribute, concurrent reads and writes of these flags from different threads
    /// run one at a time.
    /// </summary>
    [Synchronized]
    internal class CodeEditorOptions : Options, IEditorOptions
    {
        /// <summary>
        /// Like every flag below, this starts false until a setter assigns it.
        /// </summary>
        private bool showTextMarkers;

        public bool ShowTextMarkers
        {
            get { return this.showTextMarkers; }
            set { this.showTextMarkers = value; }
        }

        private bool showSmartTags;

        public bool ShowSmartTags
        {
            get { return this.showSmartTags; }
            set { this.showSmartTags = value; }
        }

        private bool showTooltips;

        public bool ShowTooltips
        {
            get { return this.showTooltips; }
            set { this.showTooltips = value; }
        }

        private bool showAssistant;

        public bool ShowAssistant
        {
            get { return this.showAssistant; }
            set { this.showAssistant = value; }
        }

        private bool showDiagnostics;

        public bool ShowDiagnostics
        {
            get { return this.showDiagnostics; }
            set { this.showDiagnostics = value; }
        }

        private bool showLinesOfCodeSaved;

        public bool ShowLinesOfCodeSaved
        {
            get { return this.showLinesOfCodeSaved; }
            set { this.showLinesOfCodeSaved = value; }
        }
    }
}
