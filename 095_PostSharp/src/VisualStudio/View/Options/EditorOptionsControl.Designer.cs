namespace PostSharp.VisualStudio.View.Options
{
    partial class EditorOptionsControl
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ToolTip toolTip;
        private System.Windows.Forms.CheckBox chbCodeUnderlining;
        private System.Windows.Forms.CheckBox chbSmartTags;
        private System.Windows.Forms.CheckBox chbShowTooltips;
        private System.Windows.Forms.LinkLabel restoreAssistantsLinkLabel;
        private System.Windows.Forms.CheckBox enableAssistantCheckBox;
        private System.Windows.Forms.CheckBox enableDiagnosticsCheckBox;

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
    }
}
