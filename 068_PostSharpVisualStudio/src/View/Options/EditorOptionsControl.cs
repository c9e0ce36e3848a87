/*
 * A settings page for the code editor keeps checkbox state in a nested model, which copies values
 * from an editor options object on load and writes them back on apply. Initialize picks that
 * options object, builds the model and loads it. OnActivated copies the model into the checkboxes,
 * and each checkbox handler writes back to the model only while its box is enabled. OnApply saves
 * the model, and OnClosed reloads it from the options object, replacing any edits that were not
 * applied. A licensing property change rebuilds the model from a newly fetched options object.
 */
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Windows.Forms;
using PostSharp.Aspects;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Assistant;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.Licencing;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.View.Options
{
    [ThreadAffine]
    public class EditorOptionsControl : OptionsControl
    {
        [Import]
        [Reference]
        private IOptionsService optionsService;

        [Import]
        [Reference]
        private ILicensingService licensingService;

        [Import]
        [Reference]
        private IAssistantVisibilityManager assistantVisibilityManager;

        [Reference]
        private IEditorOptions editorOptions;

        [Reference]
        private EditorOptionsModel model;

        internal override string Caption
        {
            get { return "Code Editor"; }
        }

        #region Initialization and teardown

        internal override void Initialize()
        {
            // Uses the editable copy when GetEditable returns one, otherwise the options service's
            // object itself; the model reads its starting values from whichever was chosen.
            editorOptions = (IEditorOptions) (optionsService.EditorOptions.GetEditable() ?? optionsService.EditorOptions);
            this.model = new EditorOptionsModel(this.editorOptions);
            this.model.LoadProperties();

            // Below major version 14 the assistant, diagnostics and restore controls are hidden,
            // and the page is cut off 4 pixels below the tooltips box: with the designer layout,
            // 49 + 17 + 4 gives a height of 70.
            if (DteHelpers.VisualStudioVersion.Major < 14)
            {
                this.enableDiagnosticsCheckBox.Visible = false;
                this.enableAssistantCheckBox.Visible = false;
                this.restoreAssistantsLinkLabel.Visible = false;

                this.Height = chbShowTooltips.Location.Y + chbShowTooltips.Height + 4;
            }

            this.licensingService.PropertyChanged += this.LicensingService_PropertyChanged;
        }
        
        /// <summary>
        /// The Dispatched aspect runs this handler on the UI thread. The checkboxes are not
        /// refreshed here; they pick up the rebuilt model at the next OnActivated.
        /// </summary>
        [Dispatched]
        private void LicensingService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            this.editorOptions = (IEditorOptions) (optionsService.EditorOptions.GetEditable() ?? optionsService.EditorOptions);
            this.model = new EditorOptionsModel(this.editorOptions);
            this.model.LoadProperties();
        }

        internal override void OnActivated()
        {
            this.InitializeView();

            // The tooltips dependency on underlining is applied only for an editable options
            // object; otherwise the tooltips box keeps the state InitializeView gave it.
            if (editorOptions.IsEditable)
            {
                this.UpdateTooltipsCheckBox();
            }

            // Re-enabled on every activation because a click on the link disables it.
            this.restoreAssistantsLinkLabel.Enabled = true;
        }

        internal override void OnClosed()
        {
            this.model.LoadProperties();
        }
        #endregion

        #region View update and event handlers

        /// <summary>
        /// Setting Checked raises CheckedChanged, so the handlers write the same values straight
        /// back into the model, leaving it unchanged.
        /// </summary>
        private void InitializeView()
        {
            chbCodeUnderlining.Checked = this.model.ShowCodeAdornments;
            chbSmartTags.Checked = this.model.ShowSmartTags;
            chbShowTooltips.Checked = this.model.ShowTooltips;
            enableAssistantCheckBox.Checked = this.model.ShowAssistant;
            enableDiagnosticsCheckBox.Checked = this.model.ShowDiagnostics;
        }

        /// <summary>
        /// Tooltips depend on underlining. When underlining is off, the box is disabled before it
        /// is unchecked, so its handler returns early and model.ShowTooltips keeps its stored
        /// value. That value comes back when underlining is turned on again.
        /// </summary>
        private void UpdateTooltipsCheckBox()
        {
            if (this.model.ShowCodeAdornments)
            {
                this.chbShowTooltips.Enabled = true;
                this.chbShowTooltips.Checked = this.model.ShowTooltips;
            }
            else
            {
                this.chbShowTooltips.Enabled = false;
                this.chbShowTooltips.Checked = false;
            }
        }

        private void chbSmartTags_CheckedChanged(object sender, System.EventArgs e)
        {
            // Changes made while a box is disabled, whether by code or by the tooltips dependency,
            // never reach the model.
            if (!chbSmartTags.Enabled)
                return;

            this.model.ShowSmartTags = chbSmartTags.Checked;
        }

        private void chbCodeUnderlining_CheckedChanged(object sender, System.EventArgs e)
        {
            if (!chbCodeUnderlining.Enabled)
                return;

            this.model.ShowCodeAdornments = chbCodeUnderlining.Checked;
            // Runs after the model update so that the tooltips box reads the new underlining
            // value.
            this.UpdateTooltipsCheckBox();
        }

        private void chbShowTooltips_CheckedChanged(object sender, System.EventArgs e)
        {
            if (!chbShowTooltips.Enabled)
                return;

            this.model.ShowTooltips = chbShowTooltips.Checked;
        }

        private void restoreAssistantsLinkLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // The link stays disabled until the page is activated again, so one visit clears the
            // visibility state once.
            this.assistantVisibilityManager.Clear();
            this.restoreAssistantsLinkLabel.Enabled = false;
        }

        private void enableAssistantCheckBox_CheckedChanged(object sender, System.EventArgs e)
        {
            if (!enableAssistantCheckBox.Enabled)
                return;

            this.model.ShowAssistant = enableAssistantCheckBox.Checked;
        }

        private void enableDiagnosticsCheckBox_CheckedChanged(object sender, System.EventArgs e)
        {
            if (!enableDiagnosticsCheckBox.Enabled)
                return;

            this.model.ShowDiagnostics = enableDiagnosticsCheckBox.Checked;
        }

        internal override void OnApply()
        {
            // Only applied changes are written: SaveProperties copies all five flags to the
            // options object and then persists them.
            base.OnApply();
            this.model.SaveProperties();
        }
        #endregion

        #region Windows form designer code

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.toolTip = new System.Windows.Forms.ToolTip(this.components);
            this.enableAssistantCheckBox = new System.Windows.Forms.CheckBox();
            this.chbSmartTags = new System.Windows.Forms.CheckBox();
            this.chbShowTooltips = new System.Windows.Forms.CheckBox();
            this.chbCodeUnderlining = new System.Windows.Forms.CheckBox();
            this.restoreAssistantsLinkLabel = new System.Windows.Forms.LinkLabel();
            this.enableDiagnosticsCheckBox = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // enableAssistantCheckBox
            // 
            this.enableAssistantCheckBox.AutoSize = true;
            this.enableAssistantCheckBox.Location = new System.Drawing.Point(3, 72);
            this.enableAssistantCheckBox.Name = "enableAssistantCheckBox";
            this.enableAssistantCheckBox.Size = new System.Drawing.Size(159, 17);
            this.enableAssistantCheckBox.TabIndex = 9;
            this.enableAssistantCheckBox.Text = "Enable PostSharp Assistant ";
            this.toolTip.SetToolTip(this.enableAssistantCheckBox, "PostSharp Assistant shows hints what to do next after applying a code action.");
            this.enableAssistantCheckBox.UseVisualStyleBackColor = true;
            this.enableAssistantCheckBox.CheckedChanged += new System.EventHandler(this.enableAssistantCheckBox_CheckedChanged);
            // 
            // chbSmartTags
            // 
            this.chbSmartTags.AutoSize = true;
            this.chbSmartTags.Location = new System.Drawing.Point(3, 3);
            this.chbSmartTags.Name = "chbSmartTags";
            this.chbSmartTags.Size = new System.Drawing.Size(125, 17);
            this.chbSmartTags.TabIndex = 2;
            this.chbSmartTags.Text = "Enable Code Actions";
            this.toolTip.SetToolTip(this.chbSmartTags, "Add PostSharp code actions to the light bulbs or smart tags.");
            this.chbSmartTags.UseVisualStyleBackColor = true;
            this.chbSmartTags.CheckedChanged += new System.EventHandler(this.chbSmartTags_CheckedChanged);
            // 
            // chbShowTooltips
            // 
            this.chbShowTooltips.AutoSize = true;
            this.chbShowTooltips.Location = new System.Drawing.Point(20, 49);
            this.chbShowTooltips.Name = "chbShowTooltips";
            this.chbShowTooltips.Size = new System.Drawing.Size(199, 17);
            this.chbShowTooltips.TabIndex = 1;
            this.chbShowTooltips.Text = "Add PostSharp information to tooltips";
            this.toolTip.SetToolTip(this.chbShowTooltips, "Enhance the tooltips with a list of behaviors added by PostSharp.");
            this.chbShowTooltips.UseVisualStyleBackColor = true;
            this.chbShowTooltips.CheckedChanged += new System.EventHandler(this.chbShowTooltips_CheckedChanged);
            // 
            // chbCodeUnderlining
            // 
            this.chbCodeUnderlining.AutoSize = true;
            this.chbCodeUnderlining.Location = new System.Drawing.Point(3, 26);
            this.chbCodeUnderlining.Name = "chbCodeUnderlining";
            this.chbCodeUnderlining.Size = new System.Drawing.Size(149, 17);
            this.chbCodeUnderlining.TabIndex = 0;
            this.chbCodeUnderlining.Text = "Underline enhanced code";
            this.toolTip.SetToolTip(this.chbCodeUnderlining, "Underline the name of declarations that have been enhanced by PostSharp.");
            this.chbCodeUnderlining.UseVisualStyleBackColor = true;
            this.chbCodeUnderlining.CheckedChanged += new System.EventHandler(this.chbCodeUnderlining_CheckedChanged);
            // 
            // restoreAssistantsLinkLabel
            // 
            this.restoreAssistantsLinkLabel.AutoSize = true;
            this.restoreAssistantsLinkLabel.Location = new System.Drawing.Point(20, 90);
            this.restoreAssistantsLinkLabel.Name = "restoreAssistantsLinkLabel";
            this.restoreAssistantsLinkLabel.Size = new System.Drawing.Size(130, 13);
            this.restoreAssistantsLinkLabel.TabIndex = 10;
            this.restoreAssistantsLinkLabel.TabStop = true;
            this.restoreAssistantsLinkLabel.Text = "restore disabled assistants";
            this.restoreAssistantsLinkLabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.restoreAssistantsLinkLabel_LinkClicked);
            // 
            // enableDiagnosticsCheckBox
            // 
            this.enableDiagnosticsCheckBox.AutoSize = true;
            this.enableDiagnosticsCheckBox.Location = new System.Drawing.Point(3, 112);
            this.enableDiagnosticsCheckBox.Name = "enableDiagnosticsCheckBox";
            this.enableDiagnosticsCheckBox.Size = new System.Drawing.Size(239, 17);
            this.enableDiagnosticsCheckBox.TabIndex = 11;
            this.enableDiagnosticsCheckBox.Text = "Enable live code diagnostics (requires restart)";
            this.toolTip.SetToolTip(this.enableDiagnosticsCheckBox, "Finds errors and warnings in real time.");
            this.enableDiagnosticsCheckBox.UseVisualStyleBackColor = true;
            this.enableDiagnosticsCheckBox.CheckedChanged += new System.EventHandler(this.enableDiagnosticsCheckBox_CheckedChanged);
            // 
            // EditorOptionsControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoScroll = true;
            this.Controls.Add(this.enableDiagnosticsCheckBox);
            this.Controls.Add(this.restoreAssistantsLinkLabel);
            this.Controls.Add(this.enableAssistantCheckBox);
            this.Controls.Add(this.chbSmartTags);
            this.Controls.Add(this.chbShowTooltips);
            this.Controls.Add(this.chbCodeUnderlining);
            this.Name = "EditorOptionsControl";
            this.Size = new System.Drawing.Size(300, 141);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ToolTip toolTip;
        private System.Windows.Forms.CheckBox chbCodeUnderlining;
        private System.Windows.Forms.CheckBox chbSmartTags;
        private System.Windows.Forms.CheckBox chbShowTooltips;
        private System.Windows.Forms.LinkLabel restoreAssistantsLinkLabel;
        private System.Windows.Forms.CheckBox enableAssistantCheckBox;
        private System.Windows.Forms.CheckBox enableDiagnosticsCheckBox;
        #endregion
        #region Private classes

        /// <summary>
        /// Holds the staged values between LoadProperties and SaveProperties, so the options object
        /// is changed only on apply.
        /// </summary>
        [ThreadAffine]
        private class EditorOptionsModel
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
                // The options object's ShowTextMarkers backs the underlining setting,
                // ShowCodeAdornments.
                this.ShowCodeAdornments = this.editorOptions.ShowTextMarkers;
                this.ShowSmartTags = this.editorOptions.ShowSmartTags;
                this.ShowTooltips = this.editorOptions.ShowTooltips;
                this.ShowAssistant = this.editorOptions.ShowAssistant;
                this.ShowDiagnostics = this.editorOptions.ShowDiagnostics;
            }

            public void SaveProperties()
            {
                this.editorOptions.ShowTextMarkers = this.ShowCodeAdornments;
                this.editorOptions.ShowSmartTags = this.ShowSmartTags;
                this.editorOptions.ShowTooltips = this.ShowTooltips;
                this.editorOptions.ShowAssistant = this.ShowAssistant;
                this.editorOptions.ShowDiagnostics = this.ShowDiagnostics;

                // Called after all five flags are assigned, so a single save persists the whole
                // set.
                this.editorOptions.Save();
            }
        }
        #endregion
    }
}
