/*
 * Asks the user whether to send an error report and whether they may be contacted, then turns the
 * answer into stored settings. Display is the entry point: it reads the stored reporting choice
 * and builds and shows this modal dialog only when that choice is Ask. The Report and Cancel
 * buttons carry OK and Cancel dialog results, so the form's DialogResult after ShowDialog tells
 * Display whether to report. The checkboxes and e-mail box are then read back from the closed
 * form.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using User = PostSharp.Sdk.User;

namespace PostSharp.HQ.Ceip
{
    /// <summary>
    /// Default form displayed when an exception handler is invoked.
    /// Sets default values &amp; sizes; initializes child controls.
    /// </summary>
    public class ExceptionForm : Form

    {
        /// <summary>
        /// Path of the report file, used only to open the report when the link is clicked; it stays
        /// null when the parameterless constructor is used.
        /// </summary>
        private readonly string reportFile;
        private IContainer components;
        private System.Windows.Forms.Button reportButton;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.CheckBox allowContactCheckBox;
        private System.Windows.Forms.CheckBox rememberCheckBox;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Button cancelButton;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.LinkLabel viewErrorReportLinkLabel;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.TextBox emailTextBox;

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="ExceptionForm"/> class.
        /// </summary>
        public ExceptionForm()
        {
            InitializeComponent();
        }

        public ExceptionForm( string reportFile )
            : this()
        {
            this.reportFile = reportFile;
        }

        /// <summary>
        /// Hands the decision back through out parameters; stored settings are changed only in the
        /// Ask branch, while Yes and No return at once without showing anything.
        /// </summary>
        public static void Display( string reportFile, out bool report, out string email )
        {
            // Starts from the stored address, so the Yes and No branches return it unchanged.
            email = User.UserSettings.Email;

            switch ( User.UserSettings.ErrorReportingAction )
            {
                case User.ReportingAction.Yes:
                    report = true;
                    break;
                case User.ReportingAction.No:
                    report = false;
                    break;
                case User.ReportingAction.Ask:
                    ExceptionForm exceptionForm = new ExceptionForm( reportFile );
                    // A stored address pre-ticks the contact box and enables the text box, which
                    // otherwise starts disabled.
                    if ( !String.IsNullOrEmpty( email ) )
                    {
                        exceptionForm.allowContactCheckBox.Checked = true;
                        exceptionForm.emailTextBox.Enabled = true;
                        exceptionForm.emailTextBox.Text = email;
                    }

                    exceptionForm.ShowDialog();
                    // Report is true only after the Report button, whose DialogResult is OK;
                    // Cancel, Escape or the close box give a different result.
                    report = exceptionForm.DialogResult == DialogResult.OK;
                    // With the contact box unticked the address becomes null, even if text was
                    // typed.
                    email = exceptionForm.allowContactCheckBox.Checked
                                ? exceptionForm.emailTextBox.Text
                                : null;

                    // "Don't ask me again" stores the answer as Yes or No, so later calls skip the
                    // dialog entirely.
                    if (exceptionForm.rememberCheckBox.Checked)
                    {

                        User.UserSettings.ErrorReportingAction = report ? User.ReportingAction.Yes : User.ReportingAction.No;
                    }

                    if (report)
                    {
                        // Runs only when reporting; if the contact box was unticked, null is what
                        // gets stored here.
                        User.UserSettings.Email = email;
                    }

                    break;
                // Any value other than Yes, No or Ask throws.
                default:
                    throw new Exception( "Unreacheable." );
            }
        }

        #endregion

        #region Overrides

        /// <summary>
        /// Forces the form visible and focused as soon as it loads, so the dialog is not left
        /// behind other windows.
        /// </summary>
        protected override void OnLoad( EventArgs e )
        {
            // Brings the window in focus...
            Visible = true;
            BringToFront();
            Focus();
        }

        #endregion

        #region EventHandlers

        private void reportButton_Click( object sender, EventArgs e )
        {
            // Closing is enough, because the button's DialogResult of OK is what ShowDialog
            // reports back.
            Close();
        }

        private void allowContactCheckBox_CheckedChanged( object sender, EventArgs e )
        {
            // Keeps the e-mail box usable only while contact is allowed.
            this.emailTextBox.Enabled = this.allowContactCheckBox.Checked;
        }

        private void cancelButton_Click( object sender, EventArgs e )
        {
            this.Close();
        }

        private void viewErrorReportLinkLabel_LinkClicked( object sender, LinkLabelLinkClickedEventArgs e )
        {
            // Hands the report path to the shell, which opens it with the program associated with
            // its file type.
            Process.Start( new ProcessStartInfo( this.reportFile ) { UseShellExecute = true } );
        }

        #endregion

        #region Destructor / Cleanup
        /// <summary>
        /// Release Managed &amp; Unmanaged resources.
        /// </summary>
        /// <param name="disposing"><see cref="bool"/> indicating that we call this method
        /// from within <c>IDispose.Dispose</c>.</param>
        protected override void Dispose( bool disposing )
        {
            // The container is released only on explicit disposal, not when called from a
            // finalizer.
            if ( disposing )
            {
                if ( this.components != null )
                {
                    this.components.Dispose();
                }
            }
            
            base.Dispose( disposing );
        }
        #endregion

        #region Initialize
        /// <summary>
        /// <c>InitializeComponent</c> is the method that sets the default values for
        /// all objects that are sited on the form.  Does not contain any logic, this
		/// method only sets values.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(ExceptionForm));
            this.reportButton = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.panel1 = new System.Windows.Forms.Panel();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.allowContactCheckBox = new System.Windows.Forms.CheckBox();
            this.rememberCheckBox = new System.Windows.Forms.CheckBox();
            this.label2 = new System.Windows.Forms.Label();
            this.cancelButton = new System.Windows.Forms.Button();
            this.label3 = new System.Windows.Forms.Label();
            this.viewErrorReportLinkLabel = new System.Windows.Forms.LinkLabel();
            this.label4 = new System.Windows.Forms.Label();
            this.emailTextBox = new System.Windows.Forms.TextBox();
            this.panel1.SuspendLayout();
            ( (ISupportInitialize)( this.pictureBox1 ) ).BeginInit();
            this.SuspendLayout();
            // 
            // reportButton
            // 
            this.reportButton.DialogResult = DialogResult.OK;
            this.reportButton.Location = new System.Drawing.Point( 330, 257 );
            this.reportButton.Name = "reportButton";
            this.reportButton.Size = new System.Drawing.Size( 75, 23 );
            this.reportButton.TabIndex = 0;
            this.reportButton.Text = "Report";
            this.reportButton.UseVisualStyleBackColor = true;
            this.reportButton.Click += new System.EventHandler( this.reportButton_Click );
            // 
            // label1
            // 
            this.label1.BackColor = SystemColors.Window;
            this.label1.Font = new System.Drawing.Font( "Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ( (byte)( 0 ) ) );
            this.label1.ForeColor = SystemColors.HotTrack;
            this.label1.Location = new System.Drawing.Point( 63, 9 );
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size( 419, 47 );
            this.label1.TabIndex = 0;
            this.label1.Text = "PostSharp 2.1 has encountered an unexpected problem.";
            // 
            // panel1
            // 
            this.panel1.BackColor = SystemColors.Window;
            this.panel1.BorderStyle = BorderStyle.Fixed3D;
            this.panel1.Controls.Add( this.pictureBox1 );
            this.panel1.Controls.Add( this.label1 );
            this.panel1.Location = new System.Drawing.Point( -1, 0 );
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size( 545, 67 );
            this.panel1.TabIndex = 7;
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = (System.Drawing.Image) Pictures.Error;               
            this.pictureBox1.Location = new System.Drawing.Point( 11, 6 );
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size( 46, 50 );
            this.pictureBox1.TabIndex = 1;
            this.pictureBox1.TabStop = false;
            // 
            // allowContactCheckBox
            // 
            this.allowContactCheckBox.AutoSize = true;
            this.allowContactCheckBox.Location = new System.Drawing.Point( 15, 185 );
            this.allowContactCheckBox.Name = "allowContactCheckBox";
            this.allowContactCheckBox.Size = new System.Drawing.Size( 369, 17 );
            this.allowContactCheckBox.TabIndex = 10;
            this.allowContactCheckBox.Text = "Allow BrineMex to contact me for further information (Recommended)";
            this.allowContactCheckBox.UseVisualStyleBackColor = true;
            this.allowContactCheckBox.CheckedChanged += new System.EventHandler( this.allowContactCheckBox_CheckedChanged );
            // 
            // rememberCheckBox
            // 
            this.rememberCheckBox.AutoSize = true;
            this.rememberCheckBox.Location = new System.Drawing.Point( 15, 261 );
            this.rememberCheckBox.Name = "rememberCheckBox";
            this.rememberCheckBox.Size = new System.Drawing.Size( 117, 17 );
            this.rememberCheckBox.TabIndex = 11;
            this.rememberCheckBox.Text = "Don\'t ask me again";
            this.rememberCheckBox.UseVisualStyleBackColor = true;
            // 
            // label2
            // 
            this.label2.Font = new System.Drawing.Font( "Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ( (byte)( 0 ) ) );
            this.label2.Location = new System.Drawing.Point( 12, 74 );
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size( 478, 20 );
            this.label2.TabIndex = 12;
            this.label2.Text = "By reporting this problem, you help improve the quality and reliability of " +
                               "PostSharp.";
            // 
            // cancelButton
            // 
            this.cancelButton.DialogResult = DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point( 411, 257 );
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size( 75, 23 );
            this.cancelButton.TabIndex = 13;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            this.cancelButton.Click += new System.EventHandler( this.cancelButton_Click );
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point( 12, 94 );
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size( 474, 72 );
            this.label3.TabIndex = 14;
            this.label3.Text = resources.GetString( "label3.Text" );
            // 
            // viewErrorReportLinkLabel
            // 
            this.viewErrorReportLinkLabel.AutoSize = true;
            this.viewErrorReportLinkLabel.Location = new System.Drawing.Point( 373, 166 );
            this.viewErrorReportLinkLabel.Name = "viewErrorReportLinkLabel";
            this.viewErrorReportLinkLabel.Size = new System.Drawing.Size( 102, 13 );
            this.viewErrorReportLinkLabel.TabIndex = 15;
            this.viewErrorReportLinkLabel.TabStop = true;
            this.viewErrorReportLinkLabel.Text = "View the error report";
            this.viewErrorReportLinkLabel.TextAlign = System.Drawing.ContentAlignment.TopRight;
            this.viewErrorReportLinkLabel.LinkClicked += new LinkLabelLinkClickedEventHandler( this.viewErrorReportLinkLabel_LinkClicked );
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point( 30, 209 );
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size( 94, 13 );
            this.label4.TabIndex = 16;
            this.label4.Text = "My e-mail address:";
            // 
            // emailTextBox
            // 
            this.emailTextBox.Enabled = false;
            this.emailTextBox.Location = new System.Drawing.Point( 130, 206 );
            this.emailTextBox.Name = "emailTextBox";
            this.emailTextBox.Size = new System.Drawing.Size( 275, 20 );
            this.emailTextBox.TabIndex = 17;
            // 
            // ExceptionForm
            // 
            this.AcceptButton = this.reportButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF( 6F, 13F );
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size( 498, 292 );
            this.Controls.Add( this.emailTextBox );
            this.Controls.Add( this.label4 );
            this.Controls.Add( this.viewErrorReportLinkLabel );
            this.Controls.Add( this.label3 );
            this.Controls.Add( this.cancelButton );
            this.Controls.Add( this.label2 );
            this.Controls.Add( this.rememberCheckBox );
            this.Controls.Add( this.allowContactCheckBox );
            this.Controls.Add( this.reportButton );
            this.Controls.Add( this.panel1 );
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Icon = ( (Icon) ( resources.GetObject( "$this.Icon" ) ) );
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ExceptionForm";
            this.ShowIcon = false;
            this.Text = "PostSharp 2.1";
            this.panel1.ResumeLayout( false );
            ( (ISupportInitialize)( this.pictureBox1 ) ).EndInit();
            this.ResumeLayout( false );
            this.PerformLayout();
        }
        #endregion
    }
}
