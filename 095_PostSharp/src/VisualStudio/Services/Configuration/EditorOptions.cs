using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.Configuration
{
    [Synchronized]
    class EditorOptions : Options, IEditorOptions
    {
        bool showTextMarkers;
        bool showSmartTags;
        bool showTooltips;
        bool showAssistant;
        bool showDiagnostics;

        /// <summary>
        /// Gets a value indicating whether the text markers (underlines) should be shown in code editors.
        /// </summary>
        public bool ShowTextMarkers
        {
            get { return this.showTextMarkers; }
            set { this.showTextMarkers = value; }
        }

        /// <summary>
        /// Gets a value indicating whether the smart tags should be shown in code editors.
        /// </summary>
        public bool ShowSmartTags
        {
            get { return this.showSmartTags; }
            set { this.showSmartTags = value; }
        }
     
        /// <summary>
        /// Gets a value indicating whether tooltips should be shown in code editors.
        /// </summary>
        public bool ShowTooltips
        {
            get { return this.showTooltips; }
            set { this.showTooltips = value; }
        }

        /// <summary>
        /// Gets a value indicating whether the Assistant should be enabled.
        /// </summary>
        public bool ShowAssistant
        {
            get { return showAssistant; }
            set { this.showAssistant = value; }
        }

        /// <summary>
        /// Gets a value indicating whether the Diagnostics box should be shown.
        /// </summary>
        public bool ShowDiagnostics
        {
            get { return showDiagnostics; }
            set { this.showDiagnostics = value; }
        }

    }
}
