namespace PostSharp.VisualStudio.View.ToolWindows.Learn
{
    partial class LearnControl
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        System.Windows.Forms.Integration.ElementHost wpfHost;
        PostSharp.VisualStudio.View.ToolWindows.Learn.LearnWpfControl learnWpfControl1;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose( bool disposing )
        {
            if ( disposing && ( components != null ) )
            {
                components.Dispose();
            }
            base.Dispose( disposing );
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.wpfHost = new System.Windows.Forms.Integration.ElementHost();
            this.learnWpfControl1 = new PostSharp.VisualStudio.View.ToolWindows.Learn.LearnWpfControl();
            this.SuspendLayout();
            // 
            // wpfHost
            // 
            this.wpfHost.Dock = System.Windows.Forms.DockStyle.Fill;
            this.wpfHost.Location = new System.Drawing.Point( 0, 0 );
            this.wpfHost.Margin = new System.Windows.Forms.Padding( 0 );
            this.wpfHost.Name = "wpfHost";
            this.wpfHost.Size = new System.Drawing.Size( 268, 328 );
            this.wpfHost.TabIndex = 0;
            this.wpfHost.Child = this.learnWpfControl1;
            // 
            // LearnControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF( 6F, 13F );
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.Controls.Add( this.wpfHost );
            this.Margin = new System.Windows.Forms.Padding( 0 );
            this.Name = "LearnControl";
            this.Size = new System.Drawing.Size( 268, 328 );
            this.ResumeLayout( false );
        }

        #endregion
    }
}
