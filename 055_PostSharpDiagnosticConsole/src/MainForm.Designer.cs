namespace PostSharp.DiagnosticConsole
{
    partial class MainForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose( bool disposing )
        {
            if ( disposing && (components != null) )
            {
                components.Dispose();
            }
            base.Dispose( disposing );
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager( typeof(MainForm) );
            this.label1 = new System.Windows.Forms.Label();
            this.msbuildComboBox = new System.Windows.Forms.ComboBox();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.configurationComboBox = new System.Windows.Forms.ComboBox();
            this.label4 = new System.Windows.Forms.Label();
            this.platformComboBox = new System.Windows.Forms.ComboBox();
            this.projectTextBox = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.argumentsTextBox = new System.Windows.Forms.TextBox();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.selectedTraceCategoriesListBox = new System.Windows.Forms.ListBox();
            this.availableTraceCategoriesListBox = new System.Windows.Forms.ListBox();
            this.label8 = new System.Windows.Forms.Label();
            this.customTraceCategoriesTextBox = new System.Windows.Forms.TextBox();
            this.unselectTraceCategoryButton = new System.Windows.Forms.Button();
            this.selectTraceCategoryButton = new System.Windows.Forms.Button();
            this.label7 = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            this.diagnosticModeCheckBox = new System.Windows.Forms.CheckBox();
            this.startButton = new System.Windows.Forms.Button();
            this.stopButton = new System.Windows.Forms.Button();
            this.logTextBox = new System.Windows.Forms.TextBox();
            this.sendButton = new System.Windows.Forms.Button();
            this.browseProjectButton = new System.Windows.Forms.Button();
            this.openProjectFileDialog = new System.Windows.Forms.OpenFileDialog();
            this.targetComboBox = new System.Windows.Forms.ComboBox();
            this.label10 = new System.Windows.Forms.Label();
            this.viewButton = new System.Windows.Forms.Button();
            this.workingDirectoryTextBox = new System.Windows.Forms.TextBox();
            this.label11 = new System.Windows.Forms.Label();
            this.browseWorkingDirectoryButton = new System.Windows.Forms.Button();
            this.workingFolderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
            this.label9 = new System.Windows.Forms.Label();
            this.suspendBriefLogCheckBox = new System.Windows.Forms.CheckBox();
            this.saveFileDialog = new System.Windows.Forms.SaveFileDialog();
            this.hostComboBox = new System.Windows.Forms.ComboBox();
            this.label12 = new System.Windows.Forms.Label();
            this.timer = new System.Windows.Forms.Timer( this.components );
            this.closeButton = new System.Windows.Forms.Button();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point( 13, 13 );
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size( 91, 13 );
            this.label1.TabIndex = 0;
            this.label1.Text = "MSBuild Program:";
            // 
            // msbuildComboBox
            // 
            this.msbuildComboBox.FormattingEnabled = true;
            this.msbuildComboBox.Location = new System.Drawing.Point( 110, 10 );
            this.msbuildComboBox.Name = "msbuildComboBox";
            this.msbuildComboBox.Size = new System.Drawing.Size( 327, 21 );
            this.msbuildComboBox.TabIndex = 1;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point( 13, 40 );
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size( 86, 13 );
            this.label2.TabIndex = 2;
            this.label2.Text = "Project/Solution:";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point( 472, 13 );
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size( 72, 13 );
            this.label3.TabIndex = 4;
            this.label3.Text = "Configuration:";
            // 
            // configurationComboBox
            // 
            this.configurationComboBox.FormattingEnabled = true;
            this.configurationComboBox.Items.AddRange( new object[] {
            "(Default)",
            "Debug",
            "Release"} );
            this.configurationComboBox.Location = new System.Drawing.Point( 550, 10 );
            this.configurationComboBox.Name = "configurationComboBox";
            this.configurationComboBox.Size = new System.Drawing.Size( 112, 21 );
            this.configurationComboBox.TabIndex = 5;
            this.configurationComboBox.Text = "(Default)";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point( 472, 40 );
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size( 48, 13 );
            this.label4.TabIndex = 6;
            this.label4.Text = "Platform:";
            // 
            // platformComboBox
            // 
            this.platformComboBox.FormattingEnabled = true;
            this.platformComboBox.Items.AddRange( new object[] {
            "(Default)",
            "AnyCPU",
            "Win32",
            "x64"} );
            this.platformComboBox.Location = new System.Drawing.Point( 550, 37 );
            this.platformComboBox.Name = "platformComboBox";
            this.platformComboBox.Size = new System.Drawing.Size( 112, 21 );
            this.platformComboBox.TabIndex = 7;
            this.platformComboBox.Text = "(Default)";
            // 
            // projectTextBox
            // 
            this.projectTextBox.Location = new System.Drawing.Point( 110, 38 );
            this.projectTextBox.Name = "projectTextBox";
            this.projectTextBox.Size = new System.Drawing.Size( 294, 20 );
            this.projectTextBox.TabIndex = 8;
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point( 13, 68 );
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size( 60, 13 );
            this.label5.TabIndex = 9;
            this.label5.Text = "Arguments:";
            // 
            // argumentsTextBox
            // 
            this.argumentsTextBox.Location = new System.Drawing.Point( 110, 68 );
            this.argumentsTextBox.Name = "argumentsTextBox";
            this.argumentsTextBox.Size = new System.Drawing.Size( 327, 20 );
            this.argumentsTextBox.TabIndex = 10;
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add( this.selectedTraceCategoriesListBox );
            this.groupBox1.Controls.Add( this.availableTraceCategoriesListBox );
            this.groupBox1.Controls.Add( this.label8 );
            this.groupBox1.Controls.Add( this.customTraceCategoriesTextBox );
            this.groupBox1.Controls.Add( this.unselectTraceCategoryButton );
            this.groupBox1.Controls.Add( this.selectTraceCategoryButton );
            this.groupBox1.Controls.Add( this.label7 );
            this.groupBox1.Controls.Add( this.label6 );
            this.groupBox1.Controls.Add( this.diagnosticModeCheckBox );
            this.groupBox1.Location = new System.Drawing.Point( 16, 124 );
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size( 646, 169 );
            this.groupBox1.TabIndex = 11;
            this.groupBox1.TabStop = false;
            // 
            // selectedTraceCategoriesListBox
            // 
            this.selectedTraceCategoriesListBox.Enabled = false;
            this.selectedTraceCategoriesListBox.FormattingEnabled = true;
            this.selectedTraceCategoriesListBox.Location = new System.Drawing.Point( 210, 40 );
            this.selectedTraceCategoriesListBox.Name = "selectedTraceCategoriesListBox";
            this.selectedTraceCategoriesListBox.SelectionMode = System.Windows.Forms.SelectionMode.MultiExtended;
            this.selectedTraceCategoriesListBox.Size = new System.Drawing.Size( 151, 121 );
            this.selectedTraceCategoriesListBox.Sorted = true;
            this.selectedTraceCategoriesListBox.TabIndex = 18;
            // 
            // availableTraceCategoriesListBox
            // 
            this.availableTraceCategoriesListBox.Enabled = false;
            this.availableTraceCategoriesListBox.FormattingEnabled = true;
            this.availableTraceCategoriesListBox.Items.AddRange( new object[] {
            "AspectInfrastructure",
            "AspectWeaver",
            "AssemblyBinder",
            "AssemblyRedirectionPolicies",
            "AutoDetectTask",
            "AutoUpdate",
            "CodeModel",
            "CodeWeaver",
            "CompileTask",
            "CustomAttributeDictionaryTask",
            "Domain",
            "ImageReader",
            "IndexGenericInstanceTask",
            "IndexUsagesTask",
            "Licensing",
            "ModuleReader",
            "ModuleWriter",
            "MulticastAttributeTask",
            "PipeServer",
            "ProjectLoader",
            "ReflectionBinding",
            "Remoting",
            "TaskResolving",
            "Timings"} );
            this.availableTraceCategoriesListBox.Location = new System.Drawing.Point( 10, 40 );
            this.availableTraceCategoriesListBox.Name = "availableTraceCategoriesListBox";
            this.availableTraceCategoriesListBox.SelectionMode = System.Windows.Forms.SelectionMode.MultiExtended;
            this.availableTraceCategoriesListBox.Size = new System.Drawing.Size( 151, 121 );
            this.availableTraceCategoriesListBox.Sorted = true;
            this.availableTraceCategoriesListBox.TabIndex = 17;
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point( 407, 24 );
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size( 159, 13 );
            this.label8.TabIndex = 14;
            this.label8.Text = "Custom Categories (one per line)";
            // 
            // customTraceCategoriesTextBox
            // 
            this.customTraceCategoriesTextBox.Enabled = false;
            this.customTraceCategoriesTextBox.Location = new System.Drawing.Point( 410, 41 );
            this.customTraceCategoriesTextBox.Multiline = true;
            this.customTraceCategoriesTextBox.Name = "customTraceCategoriesTextBox";
            this.customTraceCategoriesTextBox.Size = new System.Drawing.Size( 231, 121 );
            this.customTraceCategoriesTextBox.TabIndex = 16;
            // 
            // unselectTraceCategoryButton
            // 
            this.unselectTraceCategoryButton.Enabled = false;
            this.unselectTraceCategoryButton.Location = new System.Drawing.Point( 167, 69 );
            this.unselectTraceCategoryButton.Name = "unselectTraceCategoryButton";
            this.unselectTraceCategoryButton.Size = new System.Drawing.Size( 37, 23 );
            this.unselectTraceCategoryButton.TabIndex = 15;
            this.unselectTraceCategoryButton.Text = "<<<";
            this.unselectTraceCategoryButton.UseVisualStyleBackColor = true;
            this.unselectTraceCategoryButton.Click += new System.EventHandler( this.unselectTraceCategoryButton_Click );
            // 
            // selectTraceCategoryButton
            // 
            this.selectTraceCategoryButton.Enabled = false;
            this.selectTraceCategoryButton.Location = new System.Drawing.Point( 167, 40 );
            this.selectTraceCategoryButton.Name = "selectTraceCategoryButton";
            this.selectTraceCategoryButton.Size = new System.Drawing.Size( 37, 23 );
            this.selectTraceCategoryButton.TabIndex = 14;
            this.selectTraceCategoryButton.Text = ">>>";
            this.selectTraceCategoryButton.UseVisualStyleBackColor = true;
            this.selectTraceCategoryButton.Click += new System.EventHandler( this.selectTraceCategoryButton_Click );
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point( 207, 24 );
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size( 102, 13 );
            this.label7.TabIndex = 13;
            this.label7.Text = "Selected Categories";
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point( 7, 24 );
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size( 103, 13 );
            this.label6.TabIndex = 2;
            this.label6.Text = "Available Categories";
            // 
            // diagnosticModeCheckBox
            // 
            this.diagnosticModeCheckBox.AutoSize = true;
            this.diagnosticModeCheckBox.Location = new System.Drawing.Point( 6, 0 );
            this.diagnosticModeCheckBox.Name = "diagnosticModeCheckBox";
            this.diagnosticModeCheckBox.Size = new System.Drawing.Size( 106, 17 );
            this.diagnosticModeCheckBox.TabIndex = 0;
            this.diagnosticModeCheckBox.Text = "Diagnostic Mode";
            this.diagnosticModeCheckBox.UseVisualStyleBackColor = true;
            this.diagnosticModeCheckBox.CheckedChanged += new System.EventHandler( this.diagnosticModeCheckBox_CheckedChanged );
            // 
            // startButton
            // 
            this.startButton.Location = new System.Drawing.Point( 502, 299 );
            this.startButton.Name = "startButton";
            this.startButton.Size = new System.Drawing.Size( 75, 23 );
            this.startButton.TabIndex = 12;
            this.startButton.Text = "Start";
            this.startButton.UseVisualStyleBackColor = true;
            this.startButton.Click += new System.EventHandler( this.startButton_Click );
            // 
            // stopButton
            // 
            this.stopButton.Enabled = false;
            this.stopButton.Location = new System.Drawing.Point( 587, 299 );
            this.stopButton.Name = "stopButton";
            this.stopButton.Size = new System.Drawing.Size( 75, 23 );
            this.stopButton.TabIndex = 13;
            this.stopButton.Text = "Stop";
            this.stopButton.UseVisualStyleBackColor = true;
            // 
            // logTextBox
            // 
            this.logTextBox.BackColor = System.Drawing.SystemColors.Window;
            this.logTextBox.Location = new System.Drawing.Point( 19, 338 );
            this.logTextBox.Multiline = true;
            this.logTextBox.Name = "logTextBox";
            this.logTextBox.ReadOnly = true;
            this.logTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.logTextBox.Size = new System.Drawing.Size( 646, 126 );
            this.logTextBox.TabIndex = 14;
            // 
            // sendButton
            // 
            this.sendButton.Enabled = false;
            this.sendButton.Location = new System.Drawing.Point( 475, 470 );
            this.sendButton.Name = "sendButton";
            this.sendButton.Size = new System.Drawing.Size( 105, 23 );
            this.sendButton.TabIndex = 16;
            this.sendButton.Text = "Save Details &As...";
            this.sendButton.UseVisualStyleBackColor = true;
            this.sendButton.Click += new System.EventHandler( this.saveAsButton_Click );
            // 
            // browseProjectButton
            // 
            this.browseProjectButton.Location = new System.Drawing.Point( 410, 38 );
            this.browseProjectButton.Name = "browseProjectButton";
            this.browseProjectButton.Size = new System.Drawing.Size( 27, 20 );
            this.browseProjectButton.TabIndex = 17;
            this.browseProjectButton.Text = "...";
            this.browseProjectButton.UseVisualStyleBackColor = true;
            this.browseProjectButton.Click += new System.EventHandler( this.browseProjectButton_Click );
            // 
            // openProjectFileDialog
            // 
            this.openProjectFileDialog.Filter = "Projects and Solutions|*.sln;*.*proj|All files|*.*";
            // 
            // targetComboBox
            // 
            this.targetComboBox.FormattingEnabled = true;
            this.targetComboBox.Items.AddRange( new object[] {
            "(Default)",
            "Build",
            "Rebuild",
            "Clean"} );
            this.targetComboBox.Location = new System.Drawing.Point( 550, 64 );
            this.targetComboBox.Name = "targetComboBox";
            this.targetComboBox.Size = new System.Drawing.Size( 112, 21 );
            this.targetComboBox.TabIndex = 19;
            this.targetComboBox.Text = "(Default)";
            // 
            // label10
            // 
            this.label10.AutoSize = true;
            this.label10.Location = new System.Drawing.Point( 472, 67 );
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size( 41, 13 );
            this.label10.TabIndex = 18;
            this.label10.Text = "Target:";
            // 
            // viewButton
            // 
            this.viewButton.Enabled = false;
            this.viewButton.Location = new System.Drawing.Point( 394, 470 );
            this.viewButton.Name = "viewButton";
            this.viewButton.Size = new System.Drawing.Size( 75, 23 );
            this.viewButton.TabIndex = 20;
            this.viewButton.Text = "View Details";
            this.viewButton.UseVisualStyleBackColor = true;
            this.viewButton.Click += new System.EventHandler( this.viewButton_Click );
            // 
            // workingDirectoryTextBox
            // 
            this.workingDirectoryTextBox.Location = new System.Drawing.Point( 110, 94 );
            this.workingDirectoryTextBox.Name = "workingDirectoryTextBox";
            this.workingDirectoryTextBox.Size = new System.Drawing.Size( 294, 20 );
            this.workingDirectoryTextBox.TabIndex = 22;
            // 
            // label11
            // 
            this.label11.AutoSize = true;
            this.label11.Location = new System.Drawing.Point( 13, 94 );
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size( 92, 13 );
            this.label11.TabIndex = 21;
            this.label11.Text = "Working Directory";
            // 
            // browseWorkingDirectoryButton
            // 
            this.browseWorkingDirectoryButton.Location = new System.Drawing.Point( 410, 94 );
            this.browseWorkingDirectoryButton.Name = "browseWorkingDirectoryButton";
            this.browseWorkingDirectoryButton.Size = new System.Drawing.Size( 27, 20 );
            this.browseWorkingDirectoryButton.TabIndex = 23;
            this.browseWorkingDirectoryButton.Text = "...";
            this.browseWorkingDirectoryButton.UseVisualStyleBackColor = true;
            this.browseWorkingDirectoryButton.Click += new System.EventHandler( this.browseWorkingDirectoryButton_Click );
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Location = new System.Drawing.Point( 16, 322 );
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size( 49, 13 );
            this.label9.TabIndex = 15;
            this.label9.Text = "Brief Log";
            // 
            // suspendBriefLogCheckBox
            // 
            this.suspendBriefLogCheckBox.AutoSize = true;
            this.suspendBriefLogCheckBox.Location = new System.Drawing.Point( 19, 470 );
            this.suspendBriefLogCheckBox.Name = "suspendBriefLogCheckBox";
            this.suspendBriefLogCheckBox.Size = new System.Drawing.Size( 108, 17 );
            this.suspendBriefLogCheckBox.TabIndex = 24;
            this.suspendBriefLogCheckBox.Text = "Suspend brief log";
            this.suspendBriefLogCheckBox.UseVisualStyleBackColor = true;
            // 
            // saveFileDialog
            // 
            this.saveFileDialog.DefaultExt = "log.gz";
            this.saveFileDialog.Filter = "Compressed log files|*.log.gz|Log files|*.log|All files|*.*";
            this.saveFileDialog.SupportMultiDottedExtensions = true;
            // 
            // hostComboBox
            // 
            this.hostComboBox.FormattingEnabled = true;
            this.hostComboBox.Items.AddRange( new object[] {
            "(Default)",
            "Native",
            "PipeServer",
            "Managed"} );
            this.hostComboBox.Location = new System.Drawing.Point( 550, 91 );
            this.hostComboBox.Name = "hostComboBox";
            this.hostComboBox.Size = new System.Drawing.Size( 112, 21 );
            this.hostComboBox.TabIndex = 26;
            this.hostComboBox.Text = "Native";
            // 
            // label12
            // 
            this.label12.AutoSize = true;
            this.label12.Location = new System.Drawing.Point( 472, 94 );
            this.label12.Name = "label12";
            this.label12.Size = new System.Drawing.Size( 32, 13 );
            this.label12.TabIndex = 25;
            this.label12.Text = "Host:";
            // 
            // timer
            // 
            this.timer.Enabled = true;
            this.timer.Tick += new System.EventHandler( this.timer_Tick );
            // 
            // closeButton
            // 
            this.closeButton.Location = new System.Drawing.Point( 587, 470 );
            this.closeButton.Name = "closeButton";
            this.closeButton.Size = new System.Drawing.Size( 78, 23 );
            this.closeButton.TabIndex = 27;
            this.closeButton.Text = "Close";
            this.closeButton.UseVisualStyleBackColor = true;
            this.closeButton.Click += new System.EventHandler( this.closeButton_Click );
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF( 6F, 13F );
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Window;
            this.ClientSize = new System.Drawing.Size( 677, 505 );
            this.Controls.Add( this.closeButton );
            this.Controls.Add( this.hostComboBox );
            this.Controls.Add( this.label12 );
            this.Controls.Add( this.suspendBriefLogCheckBox );
            this.Controls.Add( this.browseWorkingDirectoryButton );
            this.Controls.Add( this.workingDirectoryTextBox );
            this.Controls.Add( this.label11 );
            this.Controls.Add( this.viewButton );
            this.Controls.Add( this.targetComboBox );
            this.Controls.Add( this.label10 );
            this.Controls.Add( this.browseProjectButton );
            this.Controls.Add( this.sendButton );
            this.Controls.Add( this.label9 );
            this.Controls.Add( this.logTextBox );
            this.Controls.Add( this.stopButton );
            this.Controls.Add( this.startButton );
            this.Controls.Add( this.groupBox1 );
            this.Controls.Add( this.argumentsTextBox );
            this.Controls.Add( this.label5 );
            this.Controls.Add( this.projectTextBox );
            this.Controls.Add( this.platformComboBox );
            this.Controls.Add( this.label4 );
            this.Controls.Add( this.configurationComboBox );
            this.Controls.Add( this.label3 );
            this.Controls.Add( this.label2 );
            this.Controls.Add( this.msbuildComboBox );
            this.Controls.Add( this.label1 );
            this.Icon = ((System.Drawing.Icon) (resources.GetObject( "$this.Icon" )));
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size( 693, 1500 );
            this.MinimumSize = new System.Drawing.Size( 693, 515 );
            this.Name = "MainForm";
            this.Text = "PostSharp 2.1 Diagnostic Console";
            this.groupBox1.ResumeLayout( false );
            this.groupBox1.PerformLayout();
            this.ResumeLayout( false );
            this.PerformLayout();
        }

        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ComboBox msbuildComboBox;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.ComboBox configurationComboBox;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.ComboBox platformComboBox;
        private System.Windows.Forms.TextBox projectTextBox;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.TextBox argumentsTextBox;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.CheckBox diagnosticModeCheckBox;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.TextBox customTraceCategoriesTextBox;
        private System.Windows.Forms.Button unselectTraceCategoryButton;
        private System.Windows.Forms.Button selectTraceCategoryButton;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.Button startButton;
        private System.Windows.Forms.Button stopButton;
        private System.Windows.Forms.TextBox logTextBox;
        private System.Windows.Forms.Button sendButton;
        private System.Windows.Forms.ListBox selectedTraceCategoriesListBox;
        private System.Windows.Forms.ListBox availableTraceCategoriesListBox;
        private System.Windows.Forms.Button browseProjectButton;
        private System.Windows.Forms.OpenFileDialog openProjectFileDialog;
        private System.Windows.Forms.ComboBox targetComboBox;
        private System.Windows.Forms.Label label10;
        private System.Windows.Forms.Button viewButton;
        private System.Windows.Forms.TextBox workingDirectoryTextBox;
        private System.Windows.Forms.Label label11;
        private System.Windows.Forms.Button browseWorkingDirectoryButton;
        private System.Windows.Forms.FolderBrowserDialog workingFolderBrowserDialog;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.CheckBox suspendBriefLogCheckBox;
        private System.Windows.Forms.SaveFileDialog saveFileDialog;
        private System.Windows.Forms.ComboBox hostComboBox;
        private System.Windows.Forms.Label label12;
        private System.Windows.Forms.Timer timer;
        private System.Windows.Forms.Button closeButton;
    }
}
