/*
 * Wraps a WPF metrics view in a Windows Forms user control by hosting it in a full-size
 * ElementHost. After construction, the composition service is passed on to that WPF child through
 * Initialize.
 */
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

// ReSharper disable RedundantUsingDirective

// ReSharper disable SuggestBaseTypeForParameter

namespace PostSharp.VisualStudio.View.Metrics
{
    [Aggregatable]
    [ThreadAffine]
    public class MetricsControl : UserControl
    {
        private IContainer components;
        private ElementHost wpfHost;
        private MetricsWpfControl MetricsWpfControl1;

        public MetricsControl()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Valid only after the constructor, because InitializeComponent creates the WPF child this
        /// call forwards to.
        /// </summary>
        internal void Initialize(ICompositionService compositionService)
        {
            this.MetricsWpfControl1.Initialize(compositionService);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// The host is docked to Fill so the WPF child resizes with this control.
        /// ResumeLayout(false) skips an immediate layout pass.
        /// </summary>
        private void InitializeComponent()
        {
            this.wpfHost = new ElementHost();
            this.MetricsWpfControl1 = new MetricsWpfControl();
            this.SuspendLayout();
            // 
            // wpfHost
            // 
            this.wpfHost.Dock = DockStyle.Fill;
            this.wpfHost.Location = new Point(0, 0);
            this.wpfHost.Margin = new Padding(0);
            this.wpfHost.Name = "wpfHost";
            this.wpfHost.Size = new Size(831, 328);
            this.wpfHost.TabIndex = 0;
            this.wpfHost.Child = this.MetricsWpfControl1;
            // 
            // MetricsControl
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.White;
            this.Controls.Add(this.wpfHost);
            this.Margin = new Padding(0);
            this.Name = "MetricsControl";
            this.Size = new Size(831, 328);
            this.ResumeLayout(false);
        }
    }
}
