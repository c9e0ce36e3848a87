/*
 * Holds five on/off editor display settings as properties over private fields, and registers with
 * the options service under the class name through the base constructor. The Synchronized
 * attribute from PostSharp threading patterns lets only one thread at a time access an instance,
 * so concurrent reads and writes of these flags don't interleave.
 */
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.Configuration
{
    [Synchronized]
    internal class EditorOptions : Options, IEditorOptions
    {
        /// <summary>
        /// The key passed to the base is produced by nameof, so renaming the class changes that
        /// key.
        /// </summary>
        public EditorOptions(IOptionsService optionsService) : base(optionsService, nameof(EditorOptions))
        {
        }

        /// <summary>
        /// Each backing field pairs with one public property below.
        /// </summary>
        private bool showTextMarkers;
        private bool showSmartTags;
        private bool showTooltips;
        private bool showAssistant;
        private bool showDiagnostics;

        public bool ShowTextMarkers
        {
            get { return this.showTextMarkers; }
            set
            {
                // Setters compare first and write only when the value changes; the other four
                // setters follow this same pattern.
                if ( value != this.showTextMarkers )
                {
                    this.showTextMarkers = value;
                }
            }
        }

        public bool ShowSmartTags
        {
            get { return this.showSmartTags; }
            set
            {
                if ( value != this.showSmartTags )
                {
                    this.showSmartTags = value;
                }
            }
        }

        public bool ShowTooltips
        {
            get { return this.showTooltips; }
            set
            {
                if ( value != this.showTooltips )
                {
                    this.showTooltips = value;
                }
            }
        }

        public bool ShowAssistant
        {
            get { return this.showAssistant; }
            set
            {
                if ( value != this.showAssistant )
                {
                    this.showAssistant = value;
                }
            }
        }

        public bool ShowDiagnostics
        {
            get { return this.showDiagnostics; }
            set
            {
                if ( value != this.showDiagnostics )
                {
                    this.showDiagnostics = value;
                }
            }
        }
    }
}
