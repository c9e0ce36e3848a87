/*
 * Builds the main project property page in the Visual Studio integration and decides which of its
 * two panels to show. The pane shows either a settings panel or a "not enabled" panel with a
 * button that adds PostSharp to the project. Two events have to meet before the view is prepared:
 * theming finishing, which sets isInitialized, and the property store arriving through
 * LoadPropertiesAsync. Whichever of the two comes second calls PrepareViewAsync. That method reads
 * import flags from the store and asks the add service whether the project has PostSharp
 * installed. After the button adds PostSharp, the same method runs again to refresh the panels.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PostSharp.Patterns.Diagnostics;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.Sdk.Diagnostics;
using PostSharp.Sdk.Extensibility;
using Task = System.Threading.Tasks.Task;
using PostSharp.Settings.Messaging;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Locator;
using PostSharp.VisualStudio.Services.Packages;
using PostSharp.VisualStudio.Services.ProjectSystem;
using PostSharp.VisualStudio.Services.ProjectSystem.Evaluation;
using PostSharp.VisualStudio.Services.ProjectSystem.PropertyStorage;
using PostSharp.VisualStudio.View.Theming;

namespace PostSharp.VisualStudio.View.PropertyPages
{
    /// <summary>
    /// Every instance shares the static property descriptors. Each instance keeps its own controls,
    /// property store and initialization flag.
    /// </summary>
    [ThreadAffine]
    internal class MainPropertyPane : PropertyPane
    {
        public const string PaneName = "PostSharp";
        /// <summary>
        /// These descriptors are assigned once in the static constructor and are never reassigned,
        /// so one set serves all panes.
        /// </summary>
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

        private ProjectPropertyComboBox enableComboBox;
        private Label postsharpEnabledLabel;
        private GroupBox groupBox1;
        private ProjectPropertyComboBox architectureValidationEnabledComboBox;
        private Label architectureValidationLabel;
        private GroupBox advancedGroupBox;
        private ProjectPropertyComboBox hostComboBox;
        private ProjectPropertyComboBox processorArchitectureComboBox;
        private ProjectPropertyComboBox clrVersionComboBox;
        private Label label6;
        private Label label5;
        private Label label30;
        private ProjectPropertyComboBox optimizationComboBox;
        private Label label7;
        private Panel installedPanel;
        private Label postsharpAbsentLabel;
        private Label label8;
        private Label label2;
        private ProjectPropertyTextBox propertiesTextBox;
        private ProjectPropertyTextBox searchPathTextBox;
        private ProjectPropertyTextBox escalatedMessagesTextBox;
        private Label label10;
        private ProjectPropertyTextBox disabledMessagesTextBox;
        private Label label9;
        private Button btnAddPostSharpPackage;

        [Reference]
        private IAddPostSharpService addPostSharpService;

        private AsyncRef<IThemeService> themeService;
        private Panel notInstalledPanel;
        private Label label4;
        private Label label1;
        private ProjectPropertyComboBox runtimeVerificationEnabledComboBox;
        private Label runtimeVerificationLabel;

        [Reference]
        private IPropertyStorage propertyStore;
        /// <summary>
        /// Only OnThemeServiceInitializedAsync sets this flag. Until it is true,
        /// LoadPropertiesAsync and the add button leave the view untouched.
        /// </summary>
        private bool isInitialized;

        /// <summary>
        /// Applies the theme, marks the pane initialized and then prepares the view. If properties
        /// were loaded earlier, this is the call that first shows a panel.
        /// </summary>
        private async Task OnThemeServiceInitializedAsync(Task obj)
        {
            try
            {
                // The outer await resolves the theme service and the inner await completes the
                // theming pass.
                await (await this.themeService.GetValueAsync()).ApplyThemeAsync(this, true, CancellationToken.None);
            }
            catch (ObjectDisposedException ex)
            {
                // Disposal during theming is only traced, so execution still reaches the lines
                // below and the pane is marked initialized.
                Trace.TraceWarning($"Exception while initializing main property pane: {ex}");
            }


            // The flag is set before PrepareViewAsync, so any later LoadPropertiesAsync call
            // refreshes the view on its own.
            this.isInitialized = true;

            await this.PrepareViewAsync();
        }

        /// <summary>
        /// Both installedPanel and notInstalledPanel start hidden, so the page shows neither until
        /// PrepareViewAsync picks one.
        /// </summary>
        private void InitializeComponent()
        {
            this.postsharpEnabledLabel = new System.Windows.Forms.Label();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.runtimeVerificationEnabledComboBox = new ProjectPropertyComboBox();
            this.runtimeVerificationLabel = new System.Windows.Forms.Label();
            this.architectureValidationEnabledComboBox = new ProjectPropertyComboBox();
            this.architectureValidationLabel = new System.Windows.Forms.Label();
            this.enableComboBox = new ProjectPropertyComboBox();
            this.btnAddPostSharpPackage = new System.Windows.Forms.Button();
            this.advancedGroupBox = new System.Windows.Forms.GroupBox();
            this.optimizationComboBox = new ProjectPropertyComboBox();
            this.label7 = new System.Windows.Forms.Label();
            this.hostComboBox = new ProjectPropertyComboBox();
            this.processorArchitectureComboBox = new ProjectPropertyComboBox();
            this.clrVersionComboBox = new ProjectPropertyComboBox();
            this.label6 = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.label30 = new System.Windows.Forms.Label();
            this.installedPanel = new System.Windows.Forms.Panel();
            this.label4 = new System.Windows.Forms.Label();
            this.escalatedMessagesTextBox = new ProjectPropertyTextBox();
            this.label10 = new System.Windows.Forms.Label();
            this.disabledMessagesTextBox = new ProjectPropertyTextBox();
            this.label9 = new System.Windows.Forms.Label();
            this.propertiesTextBox = new ProjectPropertyTextBox();
            this.searchPathTextBox = new ProjectPropertyTextBox();
            this.label8 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.postsharpAbsentLabel = new System.Windows.Forms.Label();
            this.notInstalledPanel = new System.Windows.Forms.Panel();
            this.label1 = new System.Windows.Forms.Label();
            this.groupBox1.SuspendLayout();
            this.advancedGroupBox.SuspendLayout();
            this.installedPanel.SuspendLayout();
            this.notInstalledPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // postsharpEnabledLabel
            // 
            this.postsharpEnabledLabel.Location = new System.Drawing.Point(17, 10);
            this.postsharpEnabledLabel.Name = "postsharpEnabledLabel";
            this.postsharpEnabledLabel.Size = new System.Drawing.Size(541, 29);
            this.postsharpEnabledLabel.TabIndex = 2;
            this.postsharpEnabledLabel.Text =
                "PostSharp is enabled automatically if your project directly or indirectly "
                + "references PostSharp.dll. You can manually disable PostSharp if the current project"
                + " does not need to be processed.";
            this.postsharpEnabledLabel.Visible = false;
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.runtimeVerificationEnabledComboBox);
            this.groupBox1.Controls.Add(this.runtimeVerificationLabel);
            this.groupBox1.Controls.Add(this.architectureValidationEnabledComboBox);
            this.groupBox1.Controls.Add(this.architectureValidationLabel);
            this.groupBox1.Location = new System.Drawing.Point(8, 294);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(533, 88);
            this.groupBox1.TabIndex = 3;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Optional Features";
            this.runtimeVerificationEnabledComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            this.runtimeVerificationEnabledComboBox.FormattingEnabled = true;
            this.runtimeVerificationEnabledComboBox.Items.AddRange(new object[] { "Default|", "Disabled|False", "Enabled|True" });
            this.runtimeVerificationEnabledComboBox.Location = new System.Drawing.Point(133, 50);
            this.runtimeVerificationEnabledComboBox.Name = "runtimeVerificationEnabledComboBox";
            this.runtimeVerificationEnabledComboBox.ProjectProperty = null;
            this.runtimeVerificationEnabledComboBox.Size = new System.Drawing.Size(116, 21);
            this.runtimeVerificationEnabledComboBox.TabIndex = 5;
            this.runtimeVerificationLabel.AutoSize = true;
            this.runtimeVerificationLabel.Location = new System.Drawing.Point(13, 53);
            this.runtimeVerificationLabel.Name = "runtimeVerificationLabel";
            this.runtimeVerificationLabel.Size = new System.Drawing.Size(101, 13);
            this.runtimeVerificationLabel.TabIndex = 4;
            this.runtimeVerificationLabel.Text = "Runtime Verification";
            this.architectureValidationEnabledComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            this.architectureValidationEnabledComboBox.FormattingEnabled = true;
            this.architectureValidationEnabledComboBox.Items.AddRange(new object[] { "Default|", "Disabled|False", "Enabled|True" });
            this.architectureValidationEnabledComboBox.Location = new System.Drawing.Point(133, 19);
            this.architectureValidationEnabledComboBox.Name = "architectureValidationEnabledComboBox";
            this.architectureValidationEnabledComboBox.ProjectProperty = null;
            this.architectureValidationEnabledComboBox.Size = new System.Drawing.Size(116, 21);
            this.architectureValidationEnabledComboBox.TabIndex = 3;
            this.architectureValidationLabel.AutoSize = true;
            this.architectureValidationLabel.Location = new System.Drawing.Point(13, 23);
            this.architectureValidationLabel.Name = "architectureValidationLabel";
            this.architectureValidationLabel.Size = new System.Drawing.Size(113, 13);
            this.architectureValidationLabel.TabIndex = 1;
            this.architectureValidationLabel.Text = "Architecture Validation";
            // 
            // enableComboBox
            // 
            this.enableComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            this.enableComboBox.FormattingEnabled = true;
            this.enableComboBox.Items.AddRange(new object[] { "Default (Yes)|", "Yes|False", "No|True" });
            this.enableComboBox.Location = new System.Drawing.Point(217, 6);
            this.enableComboBox.Name = "enableComboBox";
            this.enableComboBox.ProjectProperty = null;
            this.enableComboBox.Size = new System.Drawing.Size(86, 21);
            this.enableComboBox.TabIndex = 1;
            // 
            // btnAddPostSharpPackage
            // 
            this.btnAddPostSharpPackage.Location = new System.Drawing.Point(8, 41);
            this.btnAddPostSharpPackage.Name = "btnAddPostSharpPackage";
            this.btnAddPostSharpPackage.Size = new System.Drawing.Size(171, 23);
            this.btnAddPostSharpPackage.TabIndex = 7;
            this.btnAddPostSharpPackage.Text = "Add PostSharp to this project";
            this.btnAddPostSharpPackage.UseVisualStyleBackColor = true;
            this.btnAddPostSharpPackage.Click += this.BtnAddPostSharpPackageClick;
            // 
            // advancedGroupBox
            // 
            this.advancedGroupBox.Controls.Add(this.optimizationComboBox);
            this.advancedGroupBox.Controls.Add(this.label7);
            this.advancedGroupBox.Controls.Add(this.hostComboBox);
            this.advancedGroupBox.Controls.Add(this.processorArchitectureComboBox);
            this.advancedGroupBox.Controls.Add(this.clrVersionComboBox);
            this.advancedGroupBox.Controls.Add(this.label6);
            this.advancedGroupBox.Controls.Add(this.label5);
            this.advancedGroupBox.Controls.Add(this.label30);
            this.advancedGroupBox.Location = new System.Drawing.Point(8, 390);
            this.advancedGroupBox.Name = "advancedGroupBox";
            this.advancedGroupBox.Size = new System.Drawing.Size(533, 88);
            this.advancedGroupBox.TabIndex = 4;
            this.advancedGroupBox.TabStop = false;
            this.advancedGroupBox.Text = "Advanced";
            // 
            // optimizationComboBox
            // 
            this.optimizationComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            this.optimizationComboBox.FormattingEnabled = true;
            this.optimizationComboBox.Items.AddRange(new object[] { "Default|", "Build Time|OptimizeForBuildTime", "Size|OptimizeForSize" });
            this.optimizationComboBox.Location = new System.Drawing.Point(406, 47);
            this.optimizationComboBox.Name = "optimizationComboBox";
            this.optimizationComboBox.ProjectProperty = null;
            this.optimizationComboBox.Size = new System.Drawing.Size(116, 21);
            this.optimizationComboBox.TabIndex = 7;
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(289, 51);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(93, 13);
            this.label7.TabIndex = 6;
            this.label7.Text = "Optimization mode";
            // 
            // hostComboBox
            // 
            this.hostComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            this.hostComboBox.FormattingEnabled = true;
            this.hostComboBox.Items.AddRange(new object[] { "Default|", "Server|PipeServer", "Native", "Managed" });
            this.hostComboBox.Location = new System.Drawing.Point(406, 16);
            this.hostComboBox.Name = "hostComboBox";
            this.hostComboBox.ProjectProperty = null;
            this.hostComboBox.Size = new System.Drawing.Size(116, 21);
            this.hostComboBox.TabIndex = 5;
            // 
            // processorArchitectureComboBox
            // 
            this.processorArchitectureComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            this.processorArchitectureComboBox.FormattingEnabled = true;
            this.processorArchitectureComboBox.Items.AddRange(new object[] { "Default|", "x86", "x64" });
            this.processorArchitectureComboBox.Location = new System.Drawing.Point(133, 47);
            this.processorArchitectureComboBox.Name = "processorArchitectureComboBox";
            this.processorArchitectureComboBox.ProjectProperty = null;
            this.processorArchitectureComboBox.Size = new System.Drawing.Size(116, 21);
            this.processorArchitectureComboBox.TabIndex = 4;
            // 
            // clrVersionComboBox
            // 
            this.clrVersionComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            this.clrVersionComboBox.FormattingEnabled = true;
            this.clrVersionComboBox.Items.AddRange(new object[] { "Default|", "4.0" });
            this.clrVersionComboBox.Location = new System.Drawing.Point(133, 16);
            this.clrVersionComboBox.Name = "clrVersionComboBox";
            this.clrVersionComboBox.ProjectProperty = null;
            this.clrVersionComboBox.Size = new System.Drawing.Size(116, 21);
            this.clrVersionComboBox.TabIndex = 3;
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(289, 20);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(55, 13);
            this.label6.TabIndex = 2;
            this.label6.Text = "Build Host";
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(10, 51);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(114, 13);
            this.label5.TabIndex = 1;
            this.label5.Text = "Processor Architecture";
            // 
            // label30
            // 
            this.label30.AutoSize = true;
            this.label30.Location = new System.Drawing.Point(10, 20);
            this.label30.Name = "label30";
            this.label30.Size = new System.Drawing.Size(66, 13);
            this.label30.TabIndex = 0;
            this.label30.Text = "CLR Version";
            // 
            // installedPanel
            // 
            this.installedPanel.Controls.Add(this.label4);
            this.installedPanel.Controls.Add(this.escalatedMessagesTextBox);
            this.installedPanel.Controls.Add(this.label10);
            this.installedPanel.Controls.Add(this.disabledMessagesTextBox);
            this.installedPanel.Controls.Add(this.label9);
            this.installedPanel.Controls.Add(this.propertiesTextBox);
            this.installedPanel.Controls.Add(this.searchPathTextBox);
            this.installedPanel.Controls.Add(this.label8);
            this.installedPanel.Controls.Add(this.label2);
            this.installedPanel.Controls.Add(this.advancedGroupBox);
            this.installedPanel.Controls.Add(this.groupBox1);
            this.installedPanel.Controls.Add(this.enableComboBox);
            this.installedPanel.Location = new System.Drawing.Point(0, 0);
            this.installedPanel.Name = "installedPanel";
            this.installedPanel.Size = new System.Drawing.Size(555, 510);
            this.installedPanel.TabIndex = 5;
            this.installedPanel.Visible = false;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(15, 10);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(195, 13);
            this.label4.TabIndex = 13;
            this.label4.Text = "Enable PostSharp for this configuration:";
            // 
            // escalatedMessagesTextBox
            // 
            this.escalatedMessagesTextBox.Location = new System.Drawing.Point(17, 266);
            this.escalatedMessagesTextBox.Name = "escalatedMessagesTextBox";
            this.escalatedMessagesTextBox.ProjectProperty = null;
            this.escalatedMessagesTextBox.Size = new System.Drawing.Size(523, 20);
            this.escalatedMessagesTextBox.TabIndex = 12;
            // 
            // label10
            // 
            this.label10.AutoSize = true;
            this.label10.Location = new System.Drawing.Point(18, 250);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(377, 13);
            this.label10.TabIndex = 11;
            this.label10.Text = "Treat warnings as errors (semicolon-separated list, \"*\" to escalate all warnings" +
                      "):";
            // 
            // disabledMessagesTextBox
            // 
            this.disabledMessagesTextBox.Location = new System.Drawing.Point(17, 217);
            this.disabledMessagesTextBox.Name = "disabledMessagesTextBox";
            this.disabledMessagesTextBox.ProjectProperty = null;
            this.disabledMessagesTextBox.Size = new System.Drawing.Size(523, 20);
            this.disabledMessagesTextBox.TabIndex = 10;
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Location = new System.Drawing.Point(18, 201);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(220, 13);
            this.label9.TabIndex = 9;
            this.label9.Text = "Suppress warnings (semicolon-separated list):";
            // 
            // propertiesTextBox
            // 
            this.propertiesTextBox.Location = new System.Drawing.Point(17, 136);
            this.propertiesTextBox.Multiline = true;
            this.propertiesTextBox.Name = "propertiesTextBox";
            this.propertiesTextBox.ProjectProperty = null;
            this.propertiesTextBox.Size = new System.Drawing.Size(523, 51);
            this.propertiesTextBox.TabIndex = 8;
            // 
            // searchPathTextBox
            // 
            this.searchPathTextBox.Location = new System.Drawing.Point(17, 53);
            this.searchPathTextBox.Multiline = true;
            this.searchPathTextBox.Name = "searchPathTextBox";
            this.searchPathTextBox.ProjectProperty = null;
            this.searchPathTextBox.Size = new System.Drawing.Size(523, 51);
            this.searchPathTextBox.TabIndex = 7;
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(14, 120);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(442, 13);
            this.label8.TabIndex = 6;
            this.label8.Text =
                "Additional properties (semicolon-separated list, for instance: " + "Name1=Value1;Name2=Value2):";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(15, 37);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(346, 13);
            this.label2.TabIndex = 5;
            this.label2.Text =
                "Additional search path for plugins and libraries (semicolon-separated list):";
            // 
            // postsharpAbsentLabel
            // 
            this.postsharpAbsentLabel.Location = new System.Drawing.Point(17, 10);
            this.postsharpAbsentLabel.Name = "postsharpAbsentLabel";
            this.postsharpAbsentLabel.Size = new System.Drawing.Size(541, 44);
            this.postsharpAbsentLabel.TabIndex = 6;
            // 
            // notInstalledPanel
            // 
            this.notInstalledPanel.Controls.Add(this.label1);
            this.notInstalledPanel.Controls.Add(this.btnAddPostSharpPackage);
            this.notInstalledPanel.Location = new System.Drawing.Point(0, 516);
            this.notInstalledPanel.Name = "notInstalledPanel";
            this.notInstalledPanel.Size = new System.Drawing.Size(547, 100);
            this.notInstalledPanel.TabIndex = 8;
            this.notInstalledPanel.Visible = false;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(5, 19);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(197, 13);
            this.label1.TabIndex = 8;
            this.label1.Text = "PostSharp is not enabled for this project.";
            // 
            // MainPropertyPane
            // 
            this.AutoScroll = true;
            this.Controls.Add(this.notInstalledPanel);
            this.Controls.Add(this.installedPanel);
            this.Controls.Add(this.postsharpAbsentLabel);
            this.Controls.Add(this.postsharpEnabledLabel);
            this.Name = "MainPropertyPane";
            this.Size = new System.Drawing.Size(572, 722);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.advancedGroupBox.ResumeLayout(false);
            this.advancedGroupBox.PerformLayout();
            this.installedPanel.ResumeLayout(false);
            this.installedPanel.PerformLayout();
            this.notInstalledPanel.ResumeLayout(false);
            this.notInstalledPanel.PerformLayout();
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Stores the property storage after the base load. The view is refreshed only if theming
        /// has already finished; otherwise the theme callback does it later.
        /// </summary>
        public override async ValueTask LoadPropertiesAsync(
            IPropertyStorage propertyStore)
        {
           await base.LoadPropertiesAsync(propertyStore);

            this.propertyStore = propertyStore;

            if (this.isInitialized)
            {
                await this.PrepareViewAsync();
            }
        }

        /// <summary>
        /// Chooses which panel is visible from the project's import flags and its installed state,
        /// and adjusts the CLR version combo box.
        /// </summary>
        private async ValueTask PrepareViewAsync()
        {
            // With no store or no project yet, both panels keep their current visibility.
            if (this.propertyStore?.Project == null)
            {
                return;
            }

            // The comparison ignores case, so "true" or "TRUE" counts as imported, while an empty
            // or different value does not.
            var is21Imported =
                string.Equals(
                    (await this.propertyStore.GetPropertyAsync(postsharp21ImportedProperty)).Value,
                    "True", StringComparison.OrdinalIgnoreCase);

            var is30Imported =
                string.Equals(
                    (await this.propertyStore.GetPropertyAsync(postsharp20ImportedProperty)).Value,
                    "True", StringComparison.OrdinalIgnoreCase);

            // The service is expected to be set by the time this runs, because the null-forgiving
            // operator suppresses any check here.
            var isInstalled = this.addPostSharpService!.IsPostSharpInstalled(propertyStore.Project);

            // If either import flag is true, or the package is installed, the settings panel wins
            // over the add-PostSharp panel.
            if (is21Imported || is30Imported || isInstalled)
            {
                this.installedPanel.Visible = true;
                this.notInstalledPanel.Visible = false;

                // When the package is installed, the CLR choice is fixed and the combo is
                // disabled. Otherwise an extra "2.0" item is appended after "Default|" and "4.0".
                if (isInstalled)
                {
                    clrVersionComboBox.SelectedText = "4.0 / 4.5";
                   clrVersionComboBox.Enabled = false;
                }
                else
                {
                    clrVersionComboBox.Items.Add("2.0");
                }
            }
            else
            {
                this.installedPanel.Visible = false;
                this.notInstalledPanel.Visible = true;
                // The designer places notInstalledPanel at y 516. Moving it to installedPanel.Top,
                // which is 0 by design, puts it where the hidden panel sat instead of far down the
                // page.
                this.notInstalledPanel.Top = this.installedPanel.Top;
            }

          
        }


        /// <summary>
        /// Ignores clicks until the pane is initialized and a project is known, then starts the add
        /// operation.
        /// </summary>
        private void BtnAddPostSharpPackageClick(object sender, EventArgs e)
        {
            if (this.isInitialized)
            {
                var project = this.propertyStore.Project;

                if (project != null)
                {
                   // The task is discarded, so the click handler returns at once while the package
                   // is added in the background.
                   _= this.AddPostSharpAsync(project);
                }
            }
        }

        /// <summary>
        /// Checks the initialization flag again, adds PostSharp through the service and then
        /// re-runs PrepareViewAsync, so the panels switch once the project reports PostSharp
        /// installed.
        /// </summary>
        private async Task AddPostSharpAsync(PsProjectInfo project)
        {
            if (!this.isInitialized)
            {
                return;
            }

            await this.addPostSharpService.AddPostSharpAsync(project, CancellationToken.None);

            await this.PrepareViewAsync();
        }

        /// <summary>
        /// Creates every property descriptor the pane uses, each with default storage.
        /// </summary>
        static MainPropertyPane()
        {
            // Properties

            skipPostSharpProperty = new ProjectProperty(
                "SkipPostSharp",
                ProjectPropertyStorage.Default,
                false);
            architectureValidationProperty = new ProjectProperty(
                "PostSharpConstraintVerificationEnabled",
                ProjectPropertyStorage.Default,
                false);

            hostProperty = new ProjectProperty(
                "PostSharpHost",
                ProjectPropertyStorage.Default,
                false);
            targetProcessorProperty = new ProjectProperty(
                "PostSharpTargetProcessor",
                ProjectPropertyStorage.Default,
                false);
            targetClrProperty = new ProjectProperty(
                "PostSharpTargetFrameworkVersion",
                ProjectPropertyStorage.Default,
                false);
            optimizationModeProperty = new ProjectProperty(
                "PostSharpOptimizationMode",
                ProjectPropertyStorage.Default,
                false);

            // Only the three import flags are created with configurationIndependent: true. Their
            // values are read once for the project instead of per build configuration.
            postsharp21ImportedProperty = new ProjectProperty(
                "PostSharp21Imported",
                ProjectPropertyStorage.Default,
                configurationIndependent: true);
            postsharp30ImportedProperty = new ProjectProperty(
                "PostSharp30Imported",
                ProjectPropertyStorage.Default,
                configurationIndependent: true);
            postsharp20ImportedProperty = new ProjectProperty(
                "PostSharp20Imported",
                ProjectPropertyStorage.Default,
                configurationIndependent: true);
            propertiesProperty = new ProjectProperty(
                "PostSharpProperties",
                ProjectPropertyStorage.Default,
                false);
            searchPathProperty = new ProjectProperty(
                "PostSharpSearchPath",
                ProjectPropertyStorage.Default,
                false);
            disabledMessagesProperty = new ProjectProperty(
                "PostSharpDisabledMessages",
                ProjectPropertyStorage.Default,
                false);
            escalatedMessagesProperty = new ProjectProperty(
                "PostSharpEscalatedMessages",
                ProjectPropertyStorage.Default,
                false);
            runtimeVerificationProperty = new ProjectProperty(
                "PostSharpRuntimeVerificationEnabled",
                ProjectPropertyStorage.Default,
                false);
        }
    }
}
