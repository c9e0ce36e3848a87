/*
 * Exposes six editor option flags as bindable properties for an options page, copying them in from
 * an IEditorOptions instance and writing them back on Apply. The constructor prefers the editable
 * copy from GetEditable, subscribes to its Changed event, then loads values, so any outside change
 * reloads all six properties and discards unapplied edits.
 */
namespace PostSharp.VisualStudio.View.Options.General
{
    using Aspects;
    using PostSharp.VisualStudio.Services.Configuration;
    using PostSharp.Patterns.Model;
    using PostSharp.Patterns.Threading;
    using System;
    [ThreadAffine]
    [NotifyPropertyChanged]
    public class CodeEditorOptionsViewModel
    {
        [Reference] private readonly IEditorOptions editorOptions;
        public bool EnableCodeActions { get; set; }
        public bool UnderlineEnhancedCode { get; set; }
        public bool ShowTooltips { get; set; }
        public bool ShowAssistant { get; set; }
        public bool ShowDiagnostics { get; set; }
        public bool ShowLinesOfCodeSaved { get; set; }

        public CodeEditorOptionsViewModel( IEditorOptions editorOptions )
        {
            // If GetEditable returns null the original object is used; a non-null result that is
            // not an IEditorOptions makes the cast throw.
            this.editorOptions = (IEditorOptions) editorOptions.GetEditable() ?? editorOptions;
            this.editorOptions.Changed += this.OnEditorOptionsChanged;
            this.LoadProperties();
        }

        public void LoadProperties()
        {
            // EnableCodeActions maps to ShowSmartTags and UnderlineEnhancedCode to
            // ShowTextMarkers; the other four keep matching names.
            this.EnableCodeActions = this.editorOptions.ShowSmartTags;
            this.UnderlineEnhancedCode = this.editorOptions.ShowTextMarkers;
            this.ShowTooltips = this.editorOptions.ShowTooltips;
            this.ShowAssistant = this.editorOptions.ShowAssistant;
            this.ShowDiagnostics = this.editorOptions.ShowDiagnostics;
            this.ShowLinesOfCodeSaved = this.editorOptions.ShowLinesOfCodeSaved;
        }
        internal void Apply()
        {
            this.editorOptions.ShowTextMarkers = this.UnderlineEnhancedCode;
            this.editorOptions.ShowSmartTags = this.EnableCodeActions;
            this.editorOptions.ShowTooltips = this.ShowTooltips;
            this.editorOptions.ShowAssistant = this.ShowAssistant;
            this.editorOptions.ShowDiagnostics = this.ShowDiagnostics;
            this.editorOptions.ShowLinesOfCodeSaved = this.ShowLinesOfCodeSaved;
            // Save runs once, after all six flags are written.
            this.editorOptions.Save();
        }

        private void OnEditorOptionsChanged( object sender, EventArgs e )
        {
            this.LoadProperties();
        }
    }
}
