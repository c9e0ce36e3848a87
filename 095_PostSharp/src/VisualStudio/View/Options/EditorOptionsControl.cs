/*
 * Runs the "Code Editor" options page: Initialize takes an editable copy of the editor options, or
 * the live options when none is given, and wraps it in an EditorOptionsModel loaded with five
 * flags. OnActivated copies the model into the check boxes, whose handlers write changes back only
 * into the model. OnApply writes the model to the options and saves them, while OnClosed reloads
 * the model from the options and drops edits not yet applied.
 */
using System;
using System.ComponentModel.Composition;
using System.Windows.Forms;
using PostSharp.VisualStudio.Services.Assistant;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.Licencing;
using PostSharp.VisualStudio.Utils;
using System.ComponentModel;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.View.Options
{
    [ThreadAffine]
    public partial class EditorOptionsControl : OptionsControl
    {
        /// <summary>
        /// Filled by composition through the Import attribute; Initialize uses all three, so
        /// composition must finish before it runs.
        /// </summary>
        [Import] [Reference] private IOptionsService optionsService;
        [Import] [Reference] private ILicensingService licensingService;
        [Import] [Reference] private IAssistantVisibilityManager assistantVisibilityManager;

        /// <summary>
        /// The options object the model reads from and saves to, chosen by Initialize and again on
        /// every licensing change.
        /// </summary>
        [Reference] private IEditorOptions editorOptions;
        [Reference] private EditorOptionsModel model;

        internal override string Caption
        {
            get { return "Code Editor"; }
        }

        internal override void Initialize()
        {
            // GetEditable may return null; the cast then falls back to the options exposed by the
            // service itself.
            IOptions editableOptionsService = optionsService.EditorOptions.GetEditable();
            editorOptions = (IEditorOptions) (editableOptionsService ?? optionsService.EditorOptions);

            model = new EditorOptionsModel(editorOptions);
            model.LoadProperties();

            // Below major version 14 the diagnostics, assistant and restore controls are hidden
            // and the page is cut to end 4 pixels under the tooltips box; with the designer layout
            // that is 49 + 17 + 4 = 70.
            if (DteHelpers.VisualStudioVersion.Major < 14)
            {
                //not supported
                enableDiagnosticsCheckBox.Visible = false;
                enableAssistantCheckBox.Visible = false;
                restoreAssistantsLinkLabel.Visible = false;
                Height = chbShowTooltips.Location.Y + chbShowTooltips.Height + 4;
            }

            // Every licensing property change rebuilds the model from the current options.
            licensingService.PropertyChanged += this.LicensingService_PropertyChanged;
        }

        /// <summary>
        /// Replacing the model discards check box edits not yet applied; the boxes show the new
        /// values only at the next OnActivated.
        /// </summary>
        [Dispatched]
        private void LicensingService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            IOptions editableOptionsService = optionsService.EditorOptions.GetEditable();
            editorOptions = (IEditorOptions) (editableOptionsService ?? optionsService.EditorOptions);

            model = new EditorOptionsModel(editorOptions);
            model.LoadProperties();
        }

        internal override void OnActivated()
        {
            // Setting Checked raises the CheckedChanged handlers, which write the same values back
            // into the model.
            InitializeView();

            // The link to tooltips follows underlining only for editable options; the restore link
            // is enabled again on every activation.
            if (editorOptions.IsEditable)
                UpdateTooltipsCheckBox();
            restoreAssistantsLinkLabel.Enabled = true;
        }

        internal override void OnClosed()
        {
            // Reloading reverts the model to the stored options, so closing without applying
            // forgets the edits.
            model.LoadProperties();
        }

        private void InitializeView()
        {
            chbCodeUnderlining.Checked = model.ShowCodeAdornments;
            chbSmartTags.Checked = model.ShowSmartTags;
            chbShowTooltips.Checked = model.ShowTooltips;

            enableAssistantCheckBox.Checked = model.ShowAssistant;
            enableDiagnosticsCheckBox.Checked = model.ShowDiagnostics;
        }

        /// <summary>
        /// When underlining is off, the tooltips box is disabled before it is unchecked, so its
        /// handler skips the model and ShowTooltips keeps its value. For example, with ShowTooltips
        /// true, turning underlining off shows an empty box, and turning it on again shows it
        /// checked.
        /// </summary>
        private void UpdateTooltipsCheckBox()
        {
            if (model.ShowCodeAdornments)
            {
                chbShowTooltips.Enabled = true;
                chbShowTooltips.Checked = model.ShowTooltips;
            }
            else
            {
                chbShowTooltips.Enabled = false;
                chbShowTooltips.Checked = false;
            }
        }

        /// <summary>
        /// Each handler changes the model only while its box is enabled.
        /// </summary>
        private void chbSmartTags_CheckedChanged(object sender, EventArgs e)
        {
            if (chbSmartTags.Enabled)
                model.ShowSmartTags = chbSmartTags.Checked;
        }

        private void chbCodeUnderlining_CheckedChanged(object sender, EventArgs e)
        {
            if (chbCodeUnderlining.Enabled)
            {
                model.ShowCodeAdornments = chbCodeUnderlining.Checked;
                UpdateTooltipsCheckBox();
            }
        }

        private void chbShowTooltips_CheckedChanged(object sender, EventArgs e)
        {
            if (chbShowTooltips.Enabled)
                model.ShowTooltips = chbShowTooltips.Checked;
        }

        private void restoreAssistantsLinkLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // The link stays disabled until the page is next activated.
            assistantVisibilityManager.Clear();
            restoreAssistantsLinkLabel.Enabled = false;
        }

        private void enableAssistantCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            if (enableAssistantCheckBox.Enabled)
                model.ShowAssistant = enableAssistantCheckBox.Checked;
        }

        private void enableDiagnosticsCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            if (enableDiagnosticsCheckBox.Enabled)
                model.ShowDiagnostics = enableDiagnosticsCheckBox.Checked;
        }

        /// <summary>
        /// Holds the page's pending values apart from the options object until SaveProperties
        /// copies them over.
        /// </summary>
        [ThreadAffine]
        class EditorOptionsModel
        {
            [Reference] private readonly IEditorOptions editorOptions;

            public EditorOptionsModel(IEditorOptions editorOptions)
            {
                this.editorOptions = editorOptions;
            }

            public bool ShowCodeAdornments { get; set; }

            public bool ShowSmartTags { get; set; }

            public bool ShowTooltips { get; set; }

            public bool ShowAssistant { get; set; }

            public bool ShowDiagnostics { get; set; }
            public bool AlwaysUseNuget { get; set; }

            public void LoadProperties()
            {
                ShowCodeAdornments = editorOptions.ShowTextMarkers;
                ShowSmartTags = editorOptions.ShowSmartTags;
                ShowTooltips = editorOptions.ShowTooltips;

                ShowAssistant = editorOptions.ShowAssistant;
                ShowDiagnostics = editorOptions.ShowDiagnostics;
            }

            /// <summary>
            /// Copies the five flags to the options object, then calls Save on it.
            /// </summary>
            public void SaveProperties()
            {
                editorOptions.ShowTextMarkers = ShowCodeAdornments;
                editorOptions.ShowSmartTags = ShowSmartTags;
                editorOptions.ShowTooltips = ShowTooltips;

                editorOptions.ShowAssistant = ShowAssistant;
                editorOptions.ShowDiagnostics = ShowDiagnostics;

                editorOptions.Save();
            }
        }

        internal override void OnApply()
        {
            base.OnApply();
            // The model is saved after the base class has done its own apply step.
            model.SaveProperties();
        }

        protected override void Dispose(bool disposing)
        {
            // The components container owns the tooltip created in InitializeComponent.
            if (disposing && (components != null))
                components.Dispose();

            base.Dispose(disposing);
        }
    }
}
