namespace PostSharp.VisualStudio.View.ToolWindows.Assist
{
  partial class AssistControl
  {
    private global::System.ComponentModel.IContainer components = null;

    protected override void Dispose( bool disposing )
    {
      if ( disposing && ( this.components != null ) )
      {
        this.components.Dispose();
      }
      base.Dispose( disposing );
    }

    private void InitializeComponent()
    {
      this.wpfHost = new System.Windows.Forms.Integration.ElementHost();
      this.WpfControl1 = new global::PostSharp.VisualStudio.View.ToolWindows.Assist.AssistWpfControl();
      this.SuspendLayout();
      // 
      // wpfHost
      // 
      this.wpfHost.Dock = System.Windows.Forms.DockStyle.Fill;
      this.wpfHost.Location = new System.Drawing.Point(0, 0);
      this.wpfHost.Margin = new System.Windows.Forms.Padding(0);
      this.wpfHost.Name = "wpfHost";
      this.wpfHost.Size = new System.Drawing.Size(268, 328);
      this.wpfHost.TabIndex = 0;
      this.wpfHost.Child = this.WpfControl1;
      // 
      // AssistControl
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.BackColor = System.Drawing.Color.White;
      this.Controls.Add(this.wpfHost);
      this.Margin = new System.Windows.Forms.Padding(0);
      this.Name = "LearnControl";
      this.Size = new System.Drawing.Size(268, 328);
      this.ResumeLayout(false);
    }

    private System.Windows.Forms.Integration.ElementHost wpfHost;
    private global::PostSharp.VisualStudio.View.ToolWindows.Assist.AssistWpfControl WpfControl1;
  }
}
