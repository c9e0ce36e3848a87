/*
 * Shows a MetricsControl in a Visual Studio tool window pane: the constructor sets the icon and
 * caption and makes a new control the pane's content, and disposal releases the field's reference
 * to it.
 */
using System;
using System.ComponentModel.Composition;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.View.Metrics
{
    [ThreadAffine, Guid( "1DF12541-A493-414A-8B97-357B459802C0" )]
    public class MetricsToolWindow : ToolWindowPane
    {
        [Reference]
        private MetricsControl control;

        protected override void Dispose( bool disposing )
        {
            base.Dispose( disposing );

            // The base pane is disposed first, and the field is cleared only on the managed
            // disposing path.
            if ( disposing && this.control != null )
            {
                this.control = null;
            }
        }

        public MetricsToolWindow() : base( null )
        {
            this.BitmapResourceID = 308;
            this.BitmapIndex = 0;

            this.Caption = "PostSharp Metrics";

            this.control = new MetricsControl();
            this.Content = this.control;
        }
    }
}
