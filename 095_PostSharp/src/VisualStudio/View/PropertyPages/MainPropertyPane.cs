/*
 * Shows a project's PostSharp build settings in a Windows Forms property pane. Static
 * ProjectProperty descriptors name the project properties involved, and InitializeComponent builds
 * two panels: one with combo boxes and text boxes for the settings, and one with a button that
 * adds PostSharp to the project. LoadProperties must run first, because it stores the property
 * storage that PrepareView and the button handler read. PrepareView then shows exactly one of the
 * two panels, depending on whether the 2.0 or 2.1 import flags read "True" or addPostSharpService
 * reports PostSharp as installed. Clicking the button adds PostSharp and runs PrepareView again,
 * so the pane can switch to the settings panel.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Interop;
using System;
using System.Windows.Forms;

namespace PostSharp.VisualStudio.View.PropertyPages
{
    [ThreadAffine]
    class MainPropertyPane : PropertyPane
    {
        public const string PaneName = "PostSharp";

        private static readonly ProjectProperty skipPostSharpProperty;

        private static readonly ProjectProperty architectureValidationProperty;


        private static readonly ProjectProperty hostProperty;

        private static readonly ProjectProperty targetProcessorProperty;
        private static readonly ProjectProperty targetClrProperty;
        private static readonly ProjectProperty optimizationModeProperty;
        private static readonly ProjectProperty postsharp21ImportedProperty;
        private static readonly ProjectProperty postsharp30ImportedProperty;
        private static readonly ProjectProperty postsharp20ImportedProperty;
        private static readonly ProjectProperty propertiesProperty;
        private static readonly ProjectProperty searchPathProperty;
        private static readonly ProjectProperty disabledMessagesProperty;
        private static readonly ProjectProperty escalatedMessagesProperty;
        private static readonly ProjectProperty runtimeVerificationProperty;

        ProjectPropertyComboBox enableComboBox;
        System.Windows.Forms.Label postsharpEnabledLabel;
        System.Windows.Forms.GroupBox groupBox1;
        ProjectPropertyComboBox architectureValidationEnabledComboBox;
        System.Windows.Forms.Label architectureValidationLabel;
        System.Windows.Forms.GroupBox advancedGroupBox;
        ProjectPropertyComboBox hostComboBox;
        ProjectPropertyComboBox processorArchitectureComboBox;
        ProjectPropertyComboBox clrVersionComboBox;
        System.Windows.Forms.Label label6;
        System.Windows.Forms.Label label5;
        System.Windows.Forms.Label label30;
        ProjectPropertyComboBox optimizationComboBox;
        System.Windows.Forms.Label label7;
        System.Windows.Forms.Panel installedPanel;
        System.Windows.Forms.Label postsharpAbsentLabel;
        System.Windows.Forms.Label label8;
        System.Windows.Forms.Label label2;
        ProjectPropertyTextBox propertiesTextBox;
        ProjectPropertyTextBox searchPathTextBox;
        ProjectPropertyTextBox escalatedMessagesTextBox;
        System.Windows.Forms.Label label10;
        ProjectPropertyTextBox disabledMessagesTextBox;
        System.Windows.Forms.Label label9;
        System.Windows.Forms.Button btnAddPostSharpPackage;

        /// <summary>
        /// Imported through MEF. It answers the installed check in PrepareView and does the actual
        /// adding in the button handler.
        /// </summary>
        [Reference]
        [System.ComponentModel.Composition.Import]
        private IAddPostSharpService addPostSharpService;

        [Reference]
        readonly Microsoft.VisualStudio.ComponentModelHost.IComponentModel container;

        System.Windows.Forms.Panel notInstalledPanel;
        System.Windows.Forms.Label label4;
        System.Windows.Forms.Label label1;
        ProjectPropertyComboBox runtimeVerificationEnabledComboBox;
        System.Windows.Forms.Label runtimeVerificationLabel;


        /// <summary>
        /// Stays null until LoadProperties assigns it. PrepareView and the click handler
        /// dereference it without a check, so neither may run before LoadProperties.
        /// </summary>
        [Reference]
        private IPropertyStorage propertyStore;

        [Reference]
        [System.ComponentModel.Composition.Import]
        private ThemeService themeService;

        static MainPropertyPane()
        {
            // The third argument is true only for the three Imported descriptors and false for all
            // the others.
            skipPostSharpProperty = new ProjectProperty("SkipPostSharp", ProjectPropertyStorage.Default, false);

            architectureValidationProperty = new ProjectProperty("PostSharpConstraintVerificationEnabled", ProjectPropertyStorage.Default, false);


            hostProperty = new ProjectProperty("PostSharpHost", ProjectPropertyStorage.Default, false);
          
            targetProcessorProperty = new ProjectProperty("PostSharpTargetProcessor", ProjectPropertyStorage.Default, false);
            targetClrProperty = new ProjectProperty("PostSharpTargetFrameworkVersion", ProjectPropertyStorage.Default, false);
            optimizationModeProperty = new ProjectProperty("PostSharpOptimizationMode", ProjectPropertyStorage.Default, false);
            postsharp21ImportedProperty = new ProjectProperty("PostSharp21Imported", ProjectPropertyStorage.Default, true);
            postsharp30ImportedProperty = new ProjectProperty("PostSharp30Imported", ProjectPropertyStorage.Default, true);
            postsharp20ImportedProperty = new ProjectProperty("PostSharp20Imported", ProjectPropertyStorage.Default, true);
            propertiesProperty = new ProjectProperty("PostSharpProperties", ProjectPropertyStorage.Default, false);
            searchPathProperty = new ProjectProperty("PostSharpSearchPath", ProjectPropertyStorage.Default, false);
            disabledMessagesProperty = new ProjectProperty("PostSharpDisabledMessages", ProjectPropertyStorage.Default, false);
            escalatedMessagesProperty = new ProjectProperty("PostSharpEscalatedMessages", ProjectPropertyStorage.Default, false);
            runtimeVerificationProperty = new ProjectProperty("PostSharpRuntimeVerificationEnabled", ProjectPropertyStorage.Default, false);
        }

        /// <summary>
        /// Creates the controls and positions the settings panel at (0,0) and the not-installed
        /// panel at (0,516). Layout is suspended while children are added and resumed at the end.
        /// Which panel is visible is left to PrepareView. In the combo items, the text after a pipe
        /// is the paired value. In the enable box those values are inverted against their labels
        /// ("Yes|False", "No|True"). Some items, such as "x86" or "Native", carry no pipe.
        /// </summary>
        void InitializeComponent()
        {
            postsharpEnabledLabel = new System.Windows.Forms.Label();
            groupBox1 = new System.Windows.Forms.GroupBox();
            runtimeVerificationEnabledComboBox = new ProjectPropertyComboBox();
            runtimeVerificationLabel = new System.Windows.Forms.Label();
            architectureValidationEnabledComboBox = new ProjectPropertyComboBox();
            architectureValidationLabel = new System.Windows.Forms.Label();
            enableComboBox = new ProjectPropertyComboBox();
            btnAddPostSharpPackage = new System.Windows.Forms.Button();
            advancedGroupBox = new System.Windows.Forms.GroupBox();
            optimizationComboBox = new ProjectPropertyComboBox();
            label7 = new System.Windows.Forms.Label();
            hostComboBox = new ProjectPropertyComboBox();
            processorArchitectureComboBox = new ProjectPropertyComboBox();
            clrVersionComboBox = new ProjectPropertyComboBox();
            label6 = new System.Windows.Forms.Label();
            label5 = new System.Windows.Forms.Label();
            label30 = new System.Windows.Forms.Label();
            installedPanel = new System.Windows.Forms.Panel();
            label4 = new System.Windows.Forms.Label();
            escalatedMessagesTextBox = new ProjectPropertyTextBox();
            label10 = new System.Windows.Forms.Label();
            disabledMessagesTextBox = new ProjectPropertyTextBox();
            label9 = new System.Windows.Forms.Label();
            propertiesTextBox = new ProjectPropertyTextBox();
            searchPathTextBox = new ProjectPropertyTextBox();
            label8 = new System.Windows.Forms.Label();
            label2 = new System.Windows.Forms.Label();
            postsharpAbsentLabel = new System.Windows.Forms.Label();
            notInstalledPanel = new System.Windows.Forms.Panel();
            label1 = new System.Windows.Forms.Label();
            groupBox1.SuspendLayout();
            advancedGroupBox.SuspendLayout();
            installedPanel.SuspendLayout();
            notInstalledPanel.SuspendLayout();
            SuspendLayout();
            // 
            // postsharpEnabledLabel
            // 
            postsharpEnabledLabel.Location = new System.Drawing.Point(17, 10);
            postsharpEnabledLabel.Name = "postsharpEnabledLabel";
            postsharpEnabledLabel.Size = new System.Drawing.Size(541, 29);
            postsharpEnabledLabel.TabIndex = 2;
            postsharpEnabledLabel.Text = "PostSharp is enabled automatically if your project directly or indirectly referen" +
    "ces PostSharp.dll. You can manually disable PostSharp if the current project doe" +
    "s not need to be processed.";
            postsharpEnabledLabel.Visible = false;
            // 
            // groupBox1
            // 
            groupBox1.Controls.Add(runtimeVerificationEnabledComboBox);
            groupBox1.Controls.Add(runtimeVerificationLabel);
            groupBox1.Controls.Add(architectureValidationEnabledComboBox);
            groupBox1.Controls.Add(architectureValidationLabel);
            groupBox1.Location = new System.Drawing.Point(8, 294);
            groupBox1.Name = "groupBox1";
            groupBox1.Size = new System.Drawing.Size(533, 88);
            groupBox1.TabIndex = 3;
            groupBox1.TabStop = false;
            groupBox1.Text = "Optional Features";
            // 
            // runtimeVerificationEnabledComboBox
            // 
            runtimeVerificationEnabledComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            runtimeVerificationEnabledComboBox.FormattingEnabled = true;
            runtimeVerificationEnabledComboBox.Items.AddRange(new object[] { "Default|", "Disabled|False", "Enabled|True" });
            runtimeVerificationEnabledComboBox.Location = new System.Drawing.Point(133, 50);
            runtimeVerificationEnabledComboBox.Name = "runtimeVerificationEnabledComboBox";
            runtimeVerificationEnabledComboBox.ProjectProperty = null;
            runtimeVerificationEnabledComboBox.Size = new System.Drawing.Size(116, 21);
            runtimeVerificationEnabledComboBox.TabIndex = 5;
            // 
            // runtimeVerificationLabel
            // 
            runtimeVerificationLabel.AutoSize = true;
            runtimeVerificationLabel.Location = new System.Drawing.Point(13, 53);
            runtimeVerificationLabel.Name = "runtimeVerificationLabel";
            runtimeVerificationLabel.Size = new System.Drawing.Size(101, 13);
            runtimeVerificationLabel.TabIndex = 4;
            runtimeVerificationLabel.Text = "Runtime Verification";
            // 
            // architectureValidationEnabledComboBox
            // 
            architectureValidationEnabledComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            architectureValidationEnabledComboBox.FormattingEnabled = true;
            architectureValidationEnabledComboBox.Items.AddRange(new object[] { "Default|", "Disabled|False", "Enabled|True" });
            architectureValidationEnabledComboBox.Location = new System.Drawing.Point(133, 19);
            architectureValidationEnabledComboBox.Name = "architectureValidationEnabledComboBox";
            architectureValidationEnabledComboBox.ProjectProperty = null;
            architectureValidationEnabledComboBox.Size = new System.Drawing.Size(116, 21);
            architectureValidationEnabledComboBox.TabIndex = 3;
            // 
            // architectureValidationLabel
            // 
            architectureValidationLabel.AutoSize = true;
            architectureValidationLabel.Location = new System.Drawing.Point(13, 23);
            architectureValidationLabel.Name = "architectureValidationLabel";
            architectureValidationLabel.Size = new System.Drawing.Size(113, 13);
            architectureValidationLabel.TabIndex = 1;
            architectureValidationLabel.Text = "Architecture Validation";
            // 
            // enableComboBox
            // 
            enableComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            enableComboBox.FormattingEnabled = true;
            enableComboBox.Items.AddRange(new object[] { "Default (Yes)|", "Yes|False", "No|True" });
            enableComboBox.Location = new System.Drawing.Point(217, 6);
            enableComboBox.Name = "enableComboBox";
            enableComboBox.ProjectProperty = null;
            enableComboBox.Size = new System.Drawing.Size(86, 21);
            enableComboBox.TabIndex = 1;
            // 
            // btnAddPostSharpPackage
            // 
            btnAddPostSharpPackage.Location = new System.Drawing.Point(8, 41);
            btnAddPostSharpPackage.Name = "btnAddPostSharpPackage";
            btnAddPostSharpPackage.Size = new System.Drawing.Size(171, 23);
            btnAddPostSharpPackage.TabIndex = 7;
            btnAddPostSharpPackage.Text = "Add PostSharp to this project";
            btnAddPostSharpPackage.UseVisualStyleBackColor = true;
            btnAddPostSharpPackage.Click += BtnAddPostSharpPackageClick;
            // 
            // advancedGroupBox
            // 
            advancedGroupBox.Controls.Add(optimizationComboBox);
            advancedGroupBox.Controls.Add(label7);
            advancedGroupBox.Controls.Add(hostComboBox);
            advancedGroupBox.Controls.Add(processorArchitectureComboBox);
            advancedGroupBox.Controls.Add(clrVersionComboBox);
            advancedGroupBox.Controls.Add(label6);
            advancedGroupBox.Controls.Add(label5);
            advancedGroupBox.Controls.Add(label30);
            advancedGroupBox.Location = new System.Drawing.Point(8, 390);
            advancedGroupBox.Name = "advancedGroupBox";
            advancedGroupBox.Size = new System.Drawing.Size(533, 88);
            advancedGroupBox.TabIndex = 4;
            advancedGroupBox.TabStop = false;
            advancedGroupBox.Text = "Advanced";
            // 
            // optimizationComboBox
            // 
            optimizationComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            optimizationComboBox.FormattingEnabled = true;
            optimizationComboBox.Items.AddRange(new object[] { "Default|", "Build Time|OptimizeForBuildTime", "Size|OptimizeForSize" });
            optimizationComboBox.Location = new System.Drawing.Point(406, 47);
            optimizationComboBox.Name = "optimizationComboBox";
            optimizationComboBox.ProjectProperty = null;
            optimizationComboBox.Size = new System.Drawing.Size(116, 21);
            optimizationComboBox.TabIndex = 7;
            // 
            // label7
            // 
            label7.AutoSize = true;
            label7.Location = new System.Drawing.Point(289, 51);
            label7.Name = "label7";
            label7.Size = new System.Drawing.Size(93, 13);
            label7.TabIndex = 6;
            label7.Text = "Optimization mode";
            // 
            // hostComboBox
            // 
            hostComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            hostComboBox.FormattingEnabled = true;
            hostComboBox.Items.AddRange(new object[] { "Default|", "Server|PipeServer", "Native", "Managed" });
            hostComboBox.Location = new System.Drawing.Point(406, 16);
            hostComboBox.Name = "hostComboBox";
            hostComboBox.ProjectProperty = null;
            hostComboBox.Size = new System.Drawing.Size(116, 21);
            hostComboBox.TabIndex = 5;
            // 
            // processorArchitectureComboBox
            // 
            processorArchitectureComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            processorArchitectureComboBox.FormattingEnabled = true;
            processorArchitectureComboBox.Items.AddRange(new object[] { "Default|", "x86", "x64" });
            processorArchitectureComboBox.Location = new System.Drawing.Point(133, 47);
            processorArchitectureComboBox.Name = "processorArchitectureComboBox";
            processorArchitectureComboBox.ProjectProperty = null;
            processorArchitectureComboBox.Size = new System.Drawing.Size(116, 21);
            processorArchitectureComboBox.TabIndex = 4;
            // 
            // clrVersionComboBox
            // 
            clrVersionComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            clrVersionComboBox.FormattingEnabled = true;
            clrVersionComboBox.Items.AddRange(new object[] { "Default|", "4.0" });
            clrVersionComboBox.Location = new System.Drawing.Point(133, 16);
            clrVersionComboBox.Name = "clrVersionComboBox";
            clrVersionComboBox.ProjectProperty = null;
            clrVersionComboBox.Size = new System.Drawing.Size(116, 21);
            clrVersionComboBox.TabIndex = 3;
            // 
            // label6
            // 
            label6.AutoSize = true;
            label6.Location = new System.Drawing.Point(289, 20);
            label6.Name = "label6";
            label6.Size = new System.Drawing.Size(55, 13);
            label6.TabIndex = 2;
            label6.Text = "Build Host";
            // 
            // label5
            // 
            label5.AutoSize = true;
            label5.Location = new System.Drawing.Point(10, 51);
            label5.Name = "label5";
            label5.Size = new System.Drawing.Size(114, 13);
            label5.TabIndex = 1;
            label5.Text = "Processor Architecture";
            // 
            // label30
            // 
            label30.AutoSize = true;
            label30.Location = new System.Drawing.Point(10, 20);
            label30.Name = "label30";
            label30.Size = new System.Drawing.Size(66, 13);
            label30.TabIndex = 0;
            label30.Text = "CLR Version";
            // 
            // installedPanel
            // 
            installedPanel.Controls.Add(label4);
            installedPanel.Controls.Add(escalatedMessagesTextBox);
            installedPanel.Controls.Add(label10);
            installedPanel.Controls.Add(disabledMessagesTextBox);
            installedPanel.Controls.Add(label9);
            installedPanel.Controls.Add(propertiesTextBox);
            installedPanel.Controls.Add(searchPathTextBox);
            installedPanel.Controls.Add(label8);
            installedPanel.Controls.Add(label2);
            installedPanel.Controls.Add(advancedGroupBox);
            installedPanel.Controls.Add(groupBox1);
            installedPanel.Controls.Add(enableComboBox);
            installedPanel.Location = new System.Drawing.Point(0, 0);
            installedPanel.Name = "installedPanel";
            installedPanel.Size = new System.Drawing.Size(555, 510);
            installedPanel.TabIndex = 5;
            // 
            // label4
            // 
            label4.AutoSize = true;
            label4.Location = new System.Drawing.Point(15, 10);
            label4.Name = "label4";
            label4.Size = new System.Drawing.Size(195, 13);
            label4.TabIndex = 13;
            label4.Text = "Enable PostSharp for this configuration:";
            // 
            // escalatedMessagesTextBox
            // 
            escalatedMessagesTextBox.Location = new System.Drawing.Point(17, 266);
            escalatedMessagesTextBox.Name = "escalatedMessagesTextBox";
            escalatedMessagesTextBox.ProjectProperty = null;
            escalatedMessagesTextBox.Size = new System.Drawing.Size(523, 20);
            escalatedMessagesTextBox.TabIndex = 12;
            // 
            // label10
            // 
            label10.AutoSize = true;
            label10.Location = new System.Drawing.Point(18, 250);
            label10.Name = "label10";
            label10.Size = new System.Drawing.Size(377, 13);
            label10.TabIndex = 11;
            label10.Text = "Treat warnings as errors (semicolon-separated list, \"*\" to escalate all warnings)" +
    ":";
            // 
            // disabledMessagesTextBox
            // 
            disabledMessagesTextBox.Location = new System.Drawing.Point(17, 217);
            disabledMessagesTextBox.Name = "disabledMessagesTextBox";
            disabledMessagesTextBox.ProjectProperty = null;
            disabledMessagesTextBox.Size = new System.Drawing.Size(523, 20);
            disabledMessagesTextBox.TabIndex = 10;
            // 
            // label9
            // 
            label9.AutoSize = true;
            label9.Location = new System.Drawing.Point(18, 201);
            label9.Name = "label9";
            label9.Size = new System.Drawing.Size(220, 13);
            label9.TabIndex = 9;
            label9.Text = "Suppress warnings (semicolon-separated list):";
            // 
            // propertiesTextBox
            // 
            propertiesTextBox.Location = new System.Drawing.Point(17, 136);
            propertiesTextBox.Multiline = true;
            propertiesTextBox.Name = "propertiesTextBox";
            propertiesTextBox.ProjectProperty = null;
            propertiesTextBox.Size = new System.Drawing.Size(523, 51);
            propertiesTextBox.TabIndex = 8;
            // 
            // searchPathTextBox
            // 
            searchPathTextBox.Location = new System.Drawing.Point(17, 53);
            searchPathTextBox.Multiline = true;
            searchPathTextBox.Name = "searchPathTextBox";
            searchPathTextBox.ProjectProperty = null;
            searchPathTextBox.Size = new System.Drawing.Size(523, 51);
            searchPathTextBox.TabIndex = 7;
            // 
            // label8
            // 
            label8.AutoSize = true;
            label8.Location = new System.Drawing.Point(14, 120);
            label8.Name = "label8";
            label8.Size = new System.Drawing.Size(442, 13);
            label8.TabIndex = 6;
            label8.Text = "Additional properties (semicolon-separated list, for instance: Name1=Value1;Name2=" +
    "Value2):";
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new System.Drawing.Point(15, 37);
            label2.Name = "label2";
            label2.Size = new System.Drawing.Size(346, 13);
            label2.TabIndex = 5;
            label2.Text = "Additional search path for plugins and libraries (semicolon-separated list):";
            // 
            // postsharpAbsentLabel
            // 
            postsharpAbsentLabel.Location = new System.Drawing.Point(17, 10);
            postsharpAbsentLabel.Name = "postsharpAbsentLabel";
            postsharpAbsentLabel.Size = new System.Drawing.Size(541, 44);
            postsharpAbsentLabel.TabIndex = 6;
            // 
            // notInstalledPanel
            // 
            notInstalledPanel.Controls.Add(label1);
            notInstalledPanel.Controls.Add(btnAddPostSharpPackage);
            notInstalledPanel.Location = new System.Drawing.Point(0, 516);
            notInstalledPanel.Name = "notInstalledPanel";
            notInstalledPanel.Size = new System.Drawing.Size(547, 100);
            notInstalledPanel.TabIndex = 8;
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new System.Drawing.Point(5, 19);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(197, 13);
            label1.TabIndex = 8;
            label1.Text = "PostSharp is not enabled for this project.";
            // 
            // MainPropertyPane
            // 
            AutoScroll = true;
            Controls.Add(notInstalledPanel);
            Controls.Add(installedPanel);
            Controls.Add(postsharpAbsentLabel);
            Controls.Add(postsharpEnabledLabel);
            Name = "MainPropertyPane";
            Size = new System.Drawing.Size(572, 722);
            groupBox1.ResumeLayout(false);
            groupBox1.PerformLayout();
            advancedGroupBox.ResumeLayout(false);
            advancedGroupBox.PerformLayout();
            installedPanel.ResumeLayout(false);
            installedPanel.PerformLayout();
            notInstalledPanel.ResumeLayout(false);
            notInstalledPanel.PerformLayout();
            ResumeLayout(false);
        }

        public override void LoadProperties(IPropertyStorage propertyStore)
        {
            // The base implementation runs before the storage is kept and the view is prepared.
            base.LoadProperties(propertyStore);

            this.propertyStore = propertyStore;
            this.PrepareView();
        }

        void PrepareView()
        {
            // When there is no project, both panels keep the visibility the designer gave them.
            if (this.propertyStore.Project == null)
                return;

            // The comparison ignores case, so "true" and "TRUE" both count as imported. An empty
            // value or any other value counts as not imported.
            bool xps21 = string.Equals(this.propertyStore.GetProperty(postsharp21ImportedProperty).Value, "True",
                                       StringComparison.OrdinalIgnoreCase);
            bool xps20 = string.Equals(this.propertyStore.GetProperty(postsharp20ImportedProperty).Value, "True",
                                       StringComparison.OrdinalIgnoreCase);
            // The 3.0 check asks the service instead of reading the 3.0 import flag.
            var xps30 = this.addPostSharpService.IsPostSharpInstalled(this.propertyStore.Project);

            if (xps21 || xps20 || xps30)
            {
                this.installedPanel.Visible = true;
                this.notInstalledPanel.Visible = false;
                // When the service reports PostSharp as installed, the CLR box is fixed to "4.0 /
                // 4.5" and disabled. Otherwise a "2.0" choice is appended after "4.0", and this
                // happens every time this branch runs.
                if (xps30)
                {
                    clrVersionComboBox.SelectedText = "4.0 / 4.5";
                    clrVersionComboBox.Enabled = false;
                }
                else
                {
                    this.clrVersionComboBox.Items.Add("2.0");
                }
            }
            else
            {
                this.installedPanel.Visible = false;
                this.notInstalledPanel.Visible = true;
                // The panel was placed at Y=516 below the hidden settings panel. Moving it to the
                // settings panel's Top (0) brings it up to the top of the pane.
                this.notInstalledPanel.Top = this.installedPanel.Top;
            }
        }

        void BtnAddPostSharpPackageClick(object sender, EventArgs e)
        {
            var project = propertyStore.Project;
            // Without a project there is nothing to add PostSharp to, so the click does nothing.
            if (project is null)
                return;
            addPostSharpService.AddPostSharp(project);
            // The installed state is re-read after adding. If the service now reports PostSharp as
            // installed, the settings panel replaces the button panel.
            PrepareView();
        }
    }
}
