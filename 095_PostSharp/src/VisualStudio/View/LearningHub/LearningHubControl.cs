/*
 * Hosts the WPF learning hub view inside an ElementHost that fills this Windows Forms control.
 * Tool-window visibility changes are passed on to that view.
 */
using PostSharp.Patterns.Threading;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Integration;

namespace PostSharp.VisualStudio.View.LearningHub
{
    [ThreadAffine]
    public class LearningHubControl : UserControl
    {
        private System.ComponentModel.IContainer components;
        private ElementHost wpfHost;
        private LearningHubWpfControl wpfControl;

        public LearningHubControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Only forwards the value. The WPF control decides how to react to being shown or hidden.
        /// </summary>
        public void OnToolWindowShow( bool visible )
        {
            this.wpfControl.OnToolWindowShow(visible);
        }

        protected override void Dispose( bool disposing )
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose( disposing );
        }

        /// <summary>
        /// The ElementHost is docked to fill the control, so the fixed 268 by 328 sizes matter only
        /// until layout runs.
        /// </summary>
        private void InitializeComponent()
        {
            this.wpfHost = new ElementHost();
            this.wpfControl = new LearningHubWpfControl();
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
            this.wpfHost.Child = this.wpfControl;
            // 
            // LearningHubControl
            // 
            this.AutoScaleDimensions = new SizeF( 6F, 13F );
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.White;
            this.Controls.Add( this.wpfHost );
            this.Margin = new Padding( 0 );
            this.Name = "LearningHubControl";
            this.Size = new Size( 268, 328 );
            this.ResumeLayout( false );
        }
    }
}
