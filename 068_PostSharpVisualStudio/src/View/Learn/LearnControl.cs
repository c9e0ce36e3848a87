/*
 * Windows Forms user control, marked thread-affine, that fills itself with an ElementHost showing
 * the WPF control LearnWpfControl; InitializeComponent builds this layout, and Dispose releases
 * the components container when present.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using PostSharp.Aspects;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.View.Learn
{
  [ThreadAffine]
  [ExplicitSynchronization]
  public class LearnControl : UserControl
  {
    private IContainer components;
    private ElementHost wpfHost;
    private LearnWpfControl learnWpfControl1;

    public LearnControl()
    {
      this.InitializeComponent();
    }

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
      this.wpfHost = new ElementHost();
      this.learnWpfControl1 = new LearnWpfControl();
      this.SuspendLayout();
      // 
      // wpfHost
      // 
      this.wpfHost.Dock = DockStyle.Fill;
      this.wpfHost.Location = new Point( 0, 0 );
      this.wpfHost.Margin = new Padding( 0 );
      this.wpfHost.Name = "wpfHost";
      this.wpfHost.Size = new Size( 268, 328 );
      this.wpfHost.TabIndex = 0;
      this.wpfHost.Child = this.learnWpfControl1;
      // 
      // LearnControl
      // 
      this.AutoScaleDimensions = new SizeF( 6F, 13F );
      this.AutoScaleMode = AutoScaleMode.Font;
      this.BackColor = Color.White;
      this.Controls.Add( this.wpfHost );
      this.Margin = new Padding( 0 );
      this.Name = "LearnControl";
      this.Size = new Size( 268, 328 );
      this.ResumeLayout( false );
    }
  }
}
