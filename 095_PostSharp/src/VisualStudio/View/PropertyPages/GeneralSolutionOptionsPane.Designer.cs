using System.Windows.Forms;

namespace PostSharp.VisualStudio.View.PropertyPages
{
    partial class GeneralSolutionOptionsPane
    {
        /// <summary> 
        /// Nettoyage des ressources utilisées.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if ( disposing && ( this.components != null ) )
            {
                this.components.Dispose();
            }
            base.Dispose( disposing );
        }

        #region Code généré par le Concepteur de composants

        /// <summary> 
        /// Méthode requise pour la prise en charge du concepteur - ne modifiez pas 
        /// le contenu de cette méthode avec l'éditeur de code.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(GeneralSolutionOptionsPane));
            this.solutionWideBuildEnabledCheckBox = new System.Windows.Forms.CheckBox();
            this.solutionWideBuildDescriptionLabel = new System.Windows.Forms.Label();
            this.solutionWideBuildHelpLinkLabel = new System.Windows.Forms.LinkLabel();
            this.fromVisualStudioOnlyDebuggingExtensionsRadioButton = new System.Windows.Forms.RadioButton();
            this.disableDebuggingExtensionsRadioButton = new System.Windows.Forms.RadioButton();
            this.enableDebuggingExtensionsRadioButton = new System.Windows.Forms.RadioButton();
            this.debuggingExtensionGroupBox = new System.Windows.Forms.GroupBox();
            this.debuggingExtensionLinkLabel = new System.Windows.Forms.LinkLabel();
            this.debuggingExtensionGroupBox.SuspendLayout();
            this.SuspendLayout();
            // 
            // solutionWideBuildEnabledCheckBox
            // 
            this.solutionWideBuildEnabledCheckBox.AutoSize = true;
            this.solutionWideBuildEnabledCheckBox.Location = new System.Drawing.Point(4, 5);
            this.solutionWideBuildEnabledCheckBox.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.solutionWideBuildEnabledCheckBox.Name = "solutionWideBuildEnabledCheckBox";
            this.solutionWideBuildEnabledCheckBox.Size = new System.Drawing.Size(419, 24);
            this.solutionWideBuildEnabledCheckBox.TabIndex = 0;
            this.solutionWideBuildEnabledCheckBox.Text = "Enable solution-wide build optimizations (experimental)";
            this.solutionWideBuildEnabledCheckBox.UseVisualStyleBackColor = true;
            this.solutionWideBuildEnabledCheckBox.CheckedChanged += new System.EventHandler(this.SolutionWideBuildEnabledCheckBoxCheckedChanged);
            // 
            // solutionWideBuildDescriptionLabel
            // 
            this.solutionWideBuildDescriptionLabel.Anchor = ((AnchorStyles)(((AnchorStyles.Left | AnchorStyles.Right))));
            this.solutionWideBuildDescriptionLabel.Location = new System.Drawing.Point(24, 46);
            this.solutionWideBuildDescriptionLabel.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.solutionWideBuildDescriptionLabel.Name = "solutionWideBuildDescriptionLabel";
            this.solutionWideBuildDescriptionLabel.Size = new System.Drawing.Size(555, 71);
            this.solutionWideBuildDescriptionLabel.TabIndex = 1;
            this.solutionWideBuildDescriptionLabel.Text = resources.GetString("solutionWideBuildDescriptionLabel.Text");
            // 
            // solutionWideBuildHelpLinkLabel
            // 
            this.solutionWideBuildHelpLinkLabel.Anchor = ((AnchorStyles)(((AnchorStyles.Left | AnchorStyles.Right))));
            this.solutionWideBuildHelpLinkLabel.AutoSize = true;
            this.solutionWideBuildHelpLinkLabel.Location = new System.Drawing.Point(24, 118);
            this.solutionWideBuildHelpLinkLabel.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.solutionWideBuildHelpLinkLabel.Name = "solutionWideBuildHelpLinkLabel";
            this.solutionWideBuildHelpLinkLabel.Size = new System.Drawing.Size(361, 20);
            this.solutionWideBuildHelpLinkLabel.TabIndex = 2;
            this.solutionWideBuildHelpLinkLabel.TabStop = true;
            this.solutionWideBuildHelpLinkLabel.Text = "Learn more about solution-wide build optimization.";
            this.solutionWideBuildHelpLinkLabel.LinkClicked += this.helpLinkLabel_LinkClicked;
            // 
            // fromVisualStudioOnlyDebuggingExtensionsRadioButton
            // 
            this.fromVisualStudioOnlyDebuggingExtensionsRadioButton.AutoSize = true;
            this.fromVisualStudioOnlyDebuggingExtensionsRadioButton.Checked = true;
            this.fromVisualStudioOnlyDebuggingExtensionsRadioButton.Location = new System.Drawing.Point(22, 41);
            this.fromVisualStudioOnlyDebuggingExtensionsRadioButton.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.fromVisualStudioOnlyDebuggingExtensionsRadioButton.Name = "fromVisualStudioOnlyDebuggingExtensionsRadioButton";
            this.fromVisualStudioOnlyDebuggingExtensionsRadioButton.Size = new System.Drawing.Size(564, 24);
            this.fromVisualStudioOnlyDebuggingExtensionsRadioButton.TabIndex = 4;
            this.fromVisualStudioOnlyDebuggingExtensionsRadioButton.TabStop = true;
            this.fromVisualStudioOnlyDebuggingExtensionsRadioButton.Text = "Enable only when building from Visual Studio with PostSharp Tools installed";
            this.fromVisualStudioOnlyDebuggingExtensionsRadioButton.UseVisualStyleBackColor = true;
            this.fromVisualStudioOnlyDebuggingExtensionsRadioButton.CheckedChanged += this.OnDebuggingExtensionsRadioButtonCheckedChanged;
            // 
            // disableDebuggingExtensionsRadioButton
            // 
            this.disableDebuggingExtensionsRadioButton.AutoSize = true;
            this.disableDebuggingExtensionsRadioButton.Location = new System.Drawing.Point(22, 112);
            this.disableDebuggingExtensionsRadioButton.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.disableDebuggingExtensionsRadioButton.Name = "disableDebuggingExtensionsRadioButton";
            this.disableDebuggingExtensionsRadioButton.Size = new System.Drawing.Size(137, 24);
            this.disableDebuggingExtensionsRadioButton.TabIndex = 5;
            this.disableDebuggingExtensionsRadioButton.TabStop = true;
            this.disableDebuggingExtensionsRadioButton.Text = "Always disable";
            this.disableDebuggingExtensionsRadioButton.UseVisualStyleBackColor = true;
            this.disableDebuggingExtensionsRadioButton.CheckedChanged += this.OnDebuggingExtensionsRadioButtonCheckedChanged;
            // 
            // enableDebuggingExtensionsRadioButton
            // 
            this.enableDebuggingExtensionsRadioButton.AutoSize = true;
            this.enableDebuggingExtensionsRadioButton.Location = new System.Drawing.Point(22, 78);
            this.enableDebuggingExtensionsRadioButton.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.enableDebuggingExtensionsRadioButton.Name = "enableDebuggingExtensionsRadioButton";
            this.enableDebuggingExtensionsRadioButton.Size = new System.Drawing.Size(135, 24);
            this.enableDebuggingExtensionsRadioButton.TabIndex = 6;
            this.enableDebuggingExtensionsRadioButton.TabStop = true;
            this.enableDebuggingExtensionsRadioButton.Text = "Always enable";
            this.enableDebuggingExtensionsRadioButton.UseVisualStyleBackColor = true;
            this.enableDebuggingExtensionsRadioButton.CheckedChanged += this.OnDebuggingExtensionsRadioButtonCheckedChanged;
            // 
            // debuggingExtensionGroupBox
            // 
            this.debuggingExtensionGroupBox.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) 
                        | AnchorStyles.Right)));
            this.debuggingExtensionGroupBox.Controls.Add(this.debuggingExtensionLinkLabel);
            this.debuggingExtensionGroupBox.Controls.Add(this.fromVisualStudioOnlyDebuggingExtensionsRadioButton);
            this.debuggingExtensionGroupBox.Controls.Add(this.enableDebuggingExtensionsRadioButton);
            this.debuggingExtensionGroupBox.Controls.Add(this.disableDebuggingExtensionsRadioButton);
            this.debuggingExtensionGroupBox.Location = new System.Drawing.Point(4, 172);
            this.debuggingExtensionGroupBox.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.debuggingExtensionGroupBox.Name = "debuggingExtensionGroupBox";
            this.debuggingExtensionGroupBox.Padding = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.debuggingExtensionGroupBox.Size = new System.Drawing.Size(574, 194);
            this.debuggingExtensionGroupBox.TabIndex = 8;
            this.debuggingExtensionGroupBox.TabStop = false;
            this.debuggingExtensionGroupBox.Text = "Debugging experience improvements";
            // 
            // debuggingExtensionLinkLabel
            // 
            this.debuggingExtensionLinkLabel.Anchor = ((AnchorStyles)(((AnchorStyles.Left | AnchorStyles.Right))));
            this.debuggingExtensionLinkLabel.AutoSize = true;
            this.debuggingExtensionLinkLabel.Location = new System.Drawing.Point(19, 155);
            this.debuggingExtensionLinkLabel.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.debuggingExtensionLinkLabel.Name = "debuggingExtensionLinkLabel";
            this.debuggingExtensionLinkLabel.Size = new System.Drawing.Size(398, 20);
            this.debuggingExtensionLinkLabel.TabIndex = 9;
            this.debuggingExtensionLinkLabel.TabStop = true;
            this.debuggingExtensionLinkLabel.Text = "Learn more about debugging experience improvements";
            this.debuggingExtensionLinkLabel.LinkClicked += this.debuggingExtensionLinkLabel_LinkClicked;
            // 
            // GeneralSolutionOptionsPane
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.debuggingExtensionGroupBox);
            this.Controls.Add(this.solutionWideBuildHelpLinkLabel);
            this.Controls.Add(this.solutionWideBuildDescriptionLabel);
            this.Controls.Add(this.solutionWideBuildEnabledCheckBox);
            this.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.Name = "GeneralSolutionOptionsPane";
            this.Size = new System.Drawing.Size(604, 558);
            this.debuggingExtensionGroupBox.ResumeLayout(false);
            this.debuggingExtensionGroupBox.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
    }

    #endregion

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.CheckBox solutionWideBuildEnabledCheckBox;
        private System.Windows.Forms.Label solutionWideBuildDescriptionLabel;
        private System.Windows.Forms.LinkLabel solutionWideBuildHelpLinkLabel;
        private System.Windows.Forms.RadioButton fromVisualStudioOnlyDebuggingExtensionsRadioButton;
        private System.Windows.Forms.RadioButton disableDebuggingExtensionsRadioButton;
        private System.Windows.Forms.RadioButton enableDebuggingExtensionsRadioButton;
        private System.Windows.Forms.GroupBox debuggingExtensionGroupBox;
        private System.Windows.Forms.LinkLabel debuggingExtensionLinkLabel;
    }
}
