/*
 * Builds a settings page whose drop-downs and text boxes are each bound to one project property
 * through the static descriptors below. The constructor lays out the controls first and then binds
 * them. When properties are loaded, two import flags decide whether the settings panel or an
 * explanatory label is shown. Drop-down items are written as "Label|Value" strings, which
 * ProjectPropertyComboBox parses.
 */
using System;

namespace PostSharp.VisualStudio.View.PropertyPages
{
    internal class MainPropertyPane : PropertyPane
    {
        private static readonly ProjectProperty skipPostSharpProperty =
            new ProjectProperty( "SkipPostSharp" );

        private static readonly ProjectProperty obfuscationAwarenessProperty =
            new ProjectProperty( "PostSharpObfuscationAwarenessEnabled" );

        private static readonly ProjectProperty architectureValidationProperty =
            new ProjectProperty( "PostSharpCheckConstraintsEnabled" );

        private static readonly ProjectProperty hostProperty =
            new ProjectProperty( "PostSharpHost" );

        private static readonly ProjectProperty targetProcessorProperty =
            new ProjectProperty( "PostSharpTargetProcessor" );

        private static readonly ProjectProperty targetClrProperty =
            new ProjectProperty( "PostSharpTargetFrameworkVersion" );

        private static readonly ProjectProperty optimizationModeProperty =
            new ProjectProperty( "PostSharpOptimizationMode" );

        /// <summary>
        /// The two import flags are read only in LoadProperties to choose what the page shows; no
        /// control is bound to them.
        /// </summary>
        private static readonly ProjectProperty postsharp21ImportedProperty =
            new ProjectProperty( "PostSharp21Imported" );

        private static readonly ProjectProperty postsharp20ImportedProperty =
            new ProjectProperty( "PostSharp20Imported" );

        /// <summary>
        /// Unlike the one-argument descriptors, this one and searchPathProperty pass false for the
        /// fallback flag; both stay configuration-dependent.
        /// </summary>
        private static readonly ProjectProperty propertiesProperty =
            new ProjectProperty( "PostSharpProperties", ProjectPropertyStorage.Default, false, false )
            ;

        private static readonly ProjectProperty searchPathProperty =
            new ProjectProperty( "PostSharpSearchPath", ProjectPropertyStorage.Default, false, false )
            ;

        private static readonly ProjectProperty disabledMessagesProperty =
            new ProjectProperty( "PostSharpDisabledMessages" );

        private static readonly ProjectProperty escalatedMessagesProperty =
            new ProjectProperty( "PostSharpEscalatedMessages" );

        ProjectPropertyComboBox disableComboBox;
        System.Windows.Forms.Label postsharpEnabledLabel;
        System.Windows.Forms.GroupBox groupBox1;
        ProjectPropertyComboBox architectureValidationEnabledComboBox;
        ProjectPropertyComboBox obfuscationAwarenessEnabledComboBox;
        System.Windows.Forms.Label label4;
        System.Windows.Forms.Label label3;
        System.Windows.Forms.GroupBox advancedGroupBox;
        ProjectPropertyComboBox hostComboBox;
        ProjectPropertyComboBox processorArchitectureComboBox;
        ProjectPropertyComboBox clrVersionComboBox;
        System.Windows.Forms.Label label6;
        System.Windows.Forms.Label label5;
        System.Windows.Forms.Label label30;
        ProjectPropertyComboBox optimizationComboBox;
        System.Windows.Forms.Label label7;
        System.Windows.Forms.Panel globalPanel;
        System.Windows.Forms.Label postsharpAbsentLabel;
        System.Windows.Forms.Label label8;
        System.Windows.Forms.Label label2;
        ProjectPropertyTextBox propertiesTextBox;
        ProjectPropertyTextBox searchPathTextBox;
        ProjectPropertyTextBox escalatedMessagesTextBox;
        System.Windows.Forms.Label label10;
        ProjectPropertyTextBox disabledMessagesTextBox;
        System.Windows.Forms.Label label9;
        System.Windows.Forms.Label label1;

        public MainPropertyPane()
        {
            this.Title = "PostSharp";
            // InitializeComponent sets every control's ProjectProperty to null, so the bindings
            // below must come after it or each control would be left unbound.
            this.InitializeComponent();

            this.disableComboBox.ProjectProperty = skipPostSharpProperty;
            this.obfuscationAwarenessEnabledComboBox.ProjectProperty = obfuscationAwarenessProperty;
            this.architectureValidationEnabledComboBox.ProjectProperty = architectureValidationProperty;
            this.hostComboBox.ProjectProperty = hostProperty;
            this.processorArchitectureComboBox.ProjectProperty = targetProcessorProperty;
            this.clrVersionComboBox.ProjectProperty = targetClrProperty;
            this.optimizationComboBox.ProjectProperty = optimizationModeProperty;
            this.propertiesTextBox.ProjectProperty = propertiesProperty;
            this.searchPathTextBox.ProjectProperty = searchPathProperty;
            this.disabledMessagesTextBox.ProjectProperty = disabledMessagesProperty;
            this.escalatedMessagesTextBox.ProjectProperty = escalatedMessagesProperty;
        }

        /// <summary>
        /// Layout code; in each item list, "Default|" stores an empty string, "Server|PipeServer"
        /// shows Server but stores PipeServer, and items without a bar such as "x64" or "Native"
        /// store their label.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager( typeof( MainPropertyPane ) );
            this.label1 = new System.Windows.Forms.Label();
            this.disableComboBox = new PostSharp.VisualStudio.View.PropertyPages.ProjectPropertyComboBox();
            this.postsharpEnabledLabel = new System.Windows.Forms.Label();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.architectureValidationEnabledComboBox = new PostSharp.VisualStudio.View.PropertyPages.ProjectPropertyComboBox();
            this.obfuscationAwarenessEnabledComboBox = new PostSharp.VisualStudio.View.PropertyPages.ProjectPropertyComboBox();
            this.label4 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.advancedGroupBox = new System.Windows.Forms.GroupBox();
            this.optimizationComboBox = new PostSharp.VisualStudio.View.PropertyPages.ProjectPropertyComboBox();
            this.label7 = new System.Windows.Forms.Label();
            this.hostComboBox = new PostSharp.VisualStudio.View.PropertyPages.ProjectPropertyComboBox();
            this.processorArchitectureComboBox = new PostSharp.VisualStudio.View.PropertyPages.ProjectPropertyComboBox();
            this.clrVersionComboBox = new PostSharp.VisualStudio.View.PropertyPages.ProjectPropertyComboBox();
            this.label6 = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.label30 = new System.Windows.Forms.Label();
            this.globalPanel = new System.Windows.Forms.Panel();
            this.escalatedMessagesTextBox = new PostSharp.VisualStudio.View.PropertyPages.ProjectPropertyTextBox();
            this.label10 = new System.Windows.Forms.Label();
            this.disabledMessagesTextBox = new PostSharp.VisualStudio.View.PropertyPages.ProjectPropertyTextBox();
            this.label9 = new System.Windows.Forms.Label();
            this.propertiesTextBox = new PostSharp.VisualStudio.View.PropertyPages.ProjectPropertyTextBox();
            this.searchPathTextBox = new PostSharp.VisualStudio.View.PropertyPages.ProjectPropertyTextBox();
            this.label8 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.postsharpAbsentLabel = new System.Windows.Forms.Label();
            this.groupBox1.SuspendLayout();
            this.advancedGroupBox.SuspendLayout();
            this.globalPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point( 15, 12 );
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size( 94, 13 );
            this.label1.TabIndex = 0;
            this.label1.Text = "Disable PostSharp";
            // 
            // disableComboBox
            // 
            this.disableComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.disableComboBox.FormattingEnabled = true;
            this.disableComboBox.Items.AddRange( new object[] {
            "Default|",
            "No|False",
            "Yes|True"} );
            this.disableComboBox.Location = new System.Drawing.Point( 150, 9 );
            this.disableComboBox.Name = "disableComboBox";
            this.disableComboBox.ProjectProperty = null;
            this.disableComboBox.Size = new System.Drawing.Size( 73, 21 );
            this.disableComboBox.TabIndex = 1;
            // 
            // postsharpEnabledLabel
            // 
            this.postsharpEnabledLabel.Location = new System.Drawing.Point( 17, 10 );
            this.postsharpEnabledLabel.Name = "postsharpEnabledLabel";
            this.postsharpEnabledLabel.Size = new System.Drawing.Size( 541, 29 );
            this.postsharpEnabledLabel.TabIndex = 2;
            this.postsharpEnabledLabel.Text = "PostSharp is enabled automatically if your project directly or indirectly referen" +
    "ces PostSharp.dll. You can manually disable PostSharp if the current project doe" +
    "s not need to be processed.";
            this.postsharpEnabledLabel.Visible = false;
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add( this.architectureValidationEnabledComboBox );
            this.groupBox1.Controls.Add( this.obfuscationAwarenessEnabledComboBox );
            this.groupBox1.Controls.Add( this.label4 );
            this.groupBox1.Controls.Add( this.label3 );
            this.groupBox1.Location = new System.Drawing.Point( 8, 47 );
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size( 533, 91 );
            this.groupBox1.TabIndex = 3;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Optional Features";
            // 
            // architectureValidationEnabledComboBox
            // 
            this.architectureValidationEnabledComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.architectureValidationEnabledComboBox.FormattingEnabled = true;
            this.architectureValidationEnabledComboBox.Items.AddRange( new object[] {
            "Default|",
            "Disabled|False",
            "Enabled|True"} );
            this.architectureValidationEnabledComboBox.Location = new System.Drawing.Point( 142, 57 );
            this.architectureValidationEnabledComboBox.Name = "architectureValidationEnabledComboBox";
            this.architectureValidationEnabledComboBox.ProjectProperty = null;
            this.architectureValidationEnabledComboBox.Size = new System.Drawing.Size( 73, 21 );
            this.architectureValidationEnabledComboBox.TabIndex = 3;
            // 
            // obfuscationAwarenessEnabledComboBox
            // 
            this.obfuscationAwarenessEnabledComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.obfuscationAwarenessEnabledComboBox.FormattingEnabled = true;
            this.obfuscationAwarenessEnabledComboBox.Items.AddRange( new object[] {
            "Default|",
            "Disabled|False",
            "Enabled|True"} );
            this.obfuscationAwarenessEnabledComboBox.Location = new System.Drawing.Point( 142, 21 );
            this.obfuscationAwarenessEnabledComboBox.Name = "obfuscationAwarenessEnabledComboBox";
            this.obfuscationAwarenessEnabledComboBox.ProjectProperty = null;
            this.obfuscationAwarenessEnabledComboBox.Size = new System.Drawing.Size( 73, 21 );
            this.obfuscationAwarenessEnabledComboBox.TabIndex = 2;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point( 7, 57 );
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size( 113, 13 );
            this.label4.TabIndex = 1;
            this.label4.Text = "Architecture Validation";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point( 7, 30 );
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size( 119, 13 );
            this.label3.TabIndex = 0;
            this.label3.Text = "Support for Obfuscation";
            // 
            // advancedGroupBox
            // 
            this.advancedGroupBox.Controls.Add( this.optimizationComboBox );
            this.advancedGroupBox.Controls.Add( this.label7 );
            this.advancedGroupBox.Controls.Add( this.hostComboBox );
            this.advancedGroupBox.Controls.Add( this.processorArchitectureComboBox );
            this.advancedGroupBox.Controls.Add( this.clrVersionComboBox );
            this.advancedGroupBox.Controls.Add( this.label6 );
            this.advancedGroupBox.Controls.Add( this.label5 );
            this.advancedGroupBox.Controls.Add( this.label30 );
            this.advancedGroupBox.Location = new System.Drawing.Point( 8, 425 );
            this.advancedGroupBox.Name = "advancedGroupBox";
            this.advancedGroupBox.Size = new System.Drawing.Size( 533, 84 );
            this.advancedGroupBox.TabIndex = 4;
            this.advancedGroupBox.TabStop = false;
            this.advancedGroupBox.Text = "Advanced";
            // 
            // optimizationComboBox
            // 
            this.optimizationComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.optimizationComboBox.FormattingEnabled = true;
            this.optimizationComboBox.Items.AddRange( new object[] {
            "Default|",
            "Build Time|OptimizeForBuildTime",
            "Assembly Size|OptimizeForSize"} );
            this.optimizationComboBox.Location = new System.Drawing.Point( 439, 48 );
            this.optimizationComboBox.Name = "optimizationComboBox";
            this.optimizationComboBox.ProjectProperty = null;
            this.optimizationComboBox.Size = new System.Drawing.Size( 73, 21 );
            this.optimizationComboBox.TabIndex = 7;
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point( 307, 51 );
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size( 93, 13 );
            this.label7.TabIndex = 6;
            this.label7.Text = "Optimization mode";
            // 
            // hostComboBox
            // 
            this.hostComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.hostComboBox.FormattingEnabled = true;
            this.hostComboBox.Items.AddRange( new object[] {
            "Default|",
            "Server|PipeServer",
            "Native",
            "Managed"} );
            this.hostComboBox.Location = new System.Drawing.Point( 439, 20 );
            this.hostComboBox.Name = "hostComboBox";
            this.hostComboBox.ProjectProperty = null;
            this.hostComboBox.Size = new System.Drawing.Size( 73, 21 );
            this.hostComboBox.TabIndex = 5;
            // 
            // processorArchitectureComboBox
            // 
            this.processorArchitectureComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.processorArchitectureComboBox.FormattingEnabled = true;
            this.processorArchitectureComboBox.Items.AddRange( new object[] {
            "Default|",
            "x86",
            "x64"} );
            this.processorArchitectureComboBox.Location = new System.Drawing.Point( 142, 48 );
            this.processorArchitectureComboBox.Name = "processorArchitectureComboBox";
            this.processorArchitectureComboBox.ProjectProperty = null;
            this.processorArchitectureComboBox.Size = new System.Drawing.Size( 73, 21 );
            this.processorArchitectureComboBox.TabIndex = 4;
            // 
            // clrVersionComboBox
            // 
            this.clrVersionComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.clrVersionComboBox.FormattingEnabled = true;
            this.clrVersionComboBox.Items.AddRange( new object[] {
            "Default|",
            "2.0",
            "4.0"} );
            this.clrVersionComboBox.Location = new System.Drawing.Point( 142, 20 );
            this.clrVersionComboBox.Name = "clrVersionComboBox";
            this.clrVersionComboBox.ProjectProperty = null;
            this.clrVersionComboBox.Size = new System.Drawing.Size( 73, 21 );
            this.clrVersionComboBox.TabIndex = 3;
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point( 307, 23 );
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size( 55, 13 );
            this.label6.TabIndex = 2;
            this.label6.Text = "Build Host";
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point( 10, 51 );
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size( 114, 13 );
            this.label5.TabIndex = 1;
            this.label5.Text = "Processor Architecture";
            // 
            // label30
            // 
            this.label30.AutoSize = true;
            this.label30.Location = new System.Drawing.Point( 10, 20 );
            this.label30.Name = "label30";
            this.label30.Size = new System.Drawing.Size( 66, 13 );
            this.label30.TabIndex = 0;
            this.label30.Text = "CLR Version";
            // 
            // globalPanel
            // 
            this.globalPanel.Controls.Add( this.escalatedMessagesTextBox );
            this.globalPanel.Controls.Add( this.label10 );
            this.globalPanel.Controls.Add( this.disabledMessagesTextBox );
            this.globalPanel.Controls.Add( this.label9 );
            this.globalPanel.Controls.Add( this.propertiesTextBox );
            this.globalPanel.Controls.Add( this.searchPathTextBox );
            this.globalPanel.Controls.Add( this.label8 );
            this.globalPanel.Controls.Add( this.label2 );
            this.globalPanel.Controls.Add( this.label1 );
            this.globalPanel.Controls.Add( this.advancedGroupBox );
            this.globalPanel.Controls.Add( this.disableComboBox );
            this.globalPanel.Controls.Add( this.groupBox1 );
            this.globalPanel.Location = new System.Drawing.Point( 3, 42 );
            this.globalPanel.Name = "globalPanel";
            this.globalPanel.Size = new System.Drawing.Size( 555, 526 );
            this.globalPanel.TabIndex = 5;
            // 
            // escalatedMessagesTextBox
            // 
            this.escalatedMessagesTextBox.Location = new System.Drawing.Point( 17, 389 );
            this.escalatedMessagesTextBox.Name = "escalatedMessagesTextBox";
            this.escalatedMessagesTextBox.ProjectProperty = null;
            this.escalatedMessagesTextBox.Size = new System.Drawing.Size( 523, 20 );
            this.escalatedMessagesTextBox.TabIndex = 12;
            // 
            // label10
            // 
            this.label10.AutoSize = true;
            this.label10.Location = new System.Drawing.Point( 18, 373 );
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size( 391, 13 );
            this.label10.TabIndex = 11;
            this.label10.Text = "Messages treated as errors (semicolon-separated list, \"*\" to escalate all warnin" +
    "gs):";
            // 
            // disabledMessagesTextBox
            // 
            this.disabledMessagesTextBox.Location = new System.Drawing.Point( 17, 340 );
            this.disabledMessagesTextBox.Name = "disabledMessagesTextBox";
            this.disabledMessagesTextBox.ProjectProperty = null;
            this.disabledMessagesTextBox.Size = new System.Drawing.Size( 523, 20 );
            this.disabledMessagesTextBox.TabIndex = 10;
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Location = new System.Drawing.Point( 18, 324 );
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size( 222, 13 );
            this.label9.TabIndex = 9;
            this.label9.Text = "Disabled messages (semicolon-separated list):";
            // 
            // propertiesTextBox
            // 
            this.propertiesTextBox.Location = new System.Drawing.Point( 17, 259 );
            this.propertiesTextBox.Multiline = true;
            this.propertiesTextBox.Name = "propertiesTextBox";
            this.propertiesTextBox.ProjectProperty = null;
            this.propertiesTextBox.Size = new System.Drawing.Size( 523, 51 );
            this.propertiesTextBox.TabIndex = 8;
            // 
            // searchPathTextBox
            // 
            this.searchPathTextBox.Location = new System.Drawing.Point( 17, 176 );
            this.searchPathTextBox.Multiline = true;
            this.searchPathTextBox.Name = "searchPathTextBox";
            this.searchPathTextBox.ProjectProperty = null;
            this.searchPathTextBox.Size = new System.Drawing.Size( 523, 51 );
            this.searchPathTextBox.TabIndex = 7;
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point( 14, 243 );
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size( 442, 13 );
            this.label8.TabIndex = 6;
            this.label8.Text = "Additional properties (semicolon-separated list, for instance: Name1=Value1;Name2" +
    "=Value2):";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point( 15, 160 );
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size( 236, 13 );
            this.label2.TabIndex = 5;
            this.label2.Text = "Additional search path (semicolon-separated list):";
            // 
            // postsharpAbsentLabel
            // 
            this.postsharpAbsentLabel.Location = new System.Drawing.Point( 17, 10 );
            this.postsharpAbsentLabel.Name = "postsharpAbsentLabel";
            this.postsharpAbsentLabel.Size = new System.Drawing.Size( 541, 44 );
            this.postsharpAbsentLabel.TabIndex = 6;
            this.postsharpAbsentLabel.Text = resources.GetString( "postsharpAbsentLabel.Text" );
            // 
            // MainPropertyPane
            // 
            this.AutoScroll = true;
            this.Controls.Add( this.globalPanel );
            this.Controls.Add( this.postsharpAbsentLabel );
            this.Controls.Add( this.postsharpEnabledLabel );
            this.Name = "MainPropertyPane";
            this.Size = new System.Drawing.Size( 616, 722 );
            this.groupBox1.ResumeLayout( false );
            this.groupBox1.PerformLayout();
            this.advancedGroupBox.ResumeLayout( false );
            this.advancedGroupBox.PerformLayout();
            this.globalPanel.ResumeLayout( false );
            this.globalPanel.PerformLayout();
            this.ResumeLayout( false );

        }

        /// <summary>
        /// The base load runs first; afterwards only visibility and enabled state are adjusted
        /// here.
        /// </summary>
        public override void LoadProperties( IPropertyStorage propertyStore )
        {
            base.LoadProperties( propertyStore );

            bool hasPostsharp21Reference;
            bool hasPostsharp20Reference;

            ProjectPropertyValue postsharp21Value = propertyStore.GetProperty( postsharp21ImportedProperty );
            // The comparison ignores case, so "true" or "TRUE" counts as imported. Any other
            // value, including null, counts as not imported.
            hasPostsharp21Reference = string.Equals( postsharp21Value.Value, "True", StringComparison.OrdinalIgnoreCase );

            hasPostsharp20Reference = string.Equals(
                propertyStore.GetProperty( postsharp20ImportedProperty ).Value,
                "True",
                StringComparison.OrdinalIgnoreCase );

            // With neither flag set, the settings panel is hidden and only the label saying
            // nothing is referenced is shown.
            if ( !hasPostsharp21Reference && !hasPostsharp20Reference )
            {
                this.globalPanel.Visible = false;
                this.postsharpEnabledLabel.Visible = false;
                this.postsharpAbsentLabel.Visible = true;
            }
            else
            {
                this.globalPanel.Visible = true;
                this.postsharpEnabledLabel.Visible = true;
                this.postsharpAbsentLabel.Visible = false;

                // When only the "PostSharp20Imported" flag is true, the panel is still shown, but
                // these three drop-downs are greyed out. When the "PostSharp21Imported" flag is
                // true, they are enabled.
                this.obfuscationAwarenessEnabledComboBox.Enabled = hasPostsharp21Reference;
                this.optimizationComboBox.Enabled = hasPostsharp21Reference;
                this.architectureValidationEnabledComboBox.Enabled = hasPostsharp21Reference;
            }
        }
    }
}
