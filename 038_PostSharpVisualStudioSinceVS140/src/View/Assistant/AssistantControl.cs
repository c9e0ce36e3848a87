/*
 * Puts a WPF AssistantWpfControl inside a Windows Forms user control, using an ElementHost that
 * fills the whole control. WpfControl gives callers the hosted WPF instance.
 */
namespace PostSharp.VisualStudio.SinceVS140.View.Assistant;

using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Integration;

[ThreadAffine]
public class AssistantControl : UserControl
{
    private IContainer components;
    private ElementHost wpfHost;
    private AssistantWpfControl wpfControl;

    public AssistantControl()
    {
        this.InitializeComponent();
    }

    public AssistantWpfControl WpfControl => this.wpfControl;

    protected override void Dispose(bool disposing)
    {
        if (disposing && (this.components != null))
        {
            this.components.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// SuspendLayout and ResumeLayout(false) group these property changes so layout does not run
    /// again after each one.
    /// </summary>
    private void InitializeComponent()
    {
        this.wpfHost = new ElementHost();
        this.wpfControl = new AssistantWpfControl();
        this.SuspendLayout();
        this.wpfHost.Dock = DockStyle.Fill;
        this.wpfHost.Location = new Point(0, 0);
        this.wpfHost.Margin = new System.Windows.Forms.Padding(0);
        this.wpfHost.Name = "wpfHost";
        this.wpfHost.Size = new Size(268, 328);
        this.wpfHost.TabIndex = 0;
        this.wpfHost.Child = this.wpfControl;
            
        this.AutoScaleDimensions = new SizeF(6F, 13F);
        this.AutoScaleMode = AutoScaleMode.Font;
        this.BackColor = Color.White;
        this.Controls.Add(this.wpfHost);
        this.Margin = new System.Windows.Forms.Padding(0);
        this.Name = "LearnControl";
        this.Size = new Size(268, 328);
        this.ResumeLayout(false);
    }
}
