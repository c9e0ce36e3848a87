using System.Windows.Forms;
using PostSharp.VisualStudio.Utils;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.View.Options
{
    [SafeForDependencyAnalysis]
    [ThreadAffine]
    public class GeneralOptionsControl : CompositeOptionsControl
    {
        private System.ComponentModel.IContainer components;

        public GeneralOptionsControl()
        {
            this.InitializeComponent();
        }

        internal override OptionsControl[] GetItems()
        {
            return new OptionsControl[]
                   {
                       // Editor
                       new EditorOptionsControl(),
                       // Debugging
                       DteHelpers.VisualStudioVersion.Major >= 12 ? new DebuggingOptionsControl() : null,
                       // Advanced
                       new AdvancedOptionsControl()
                   };
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose( bool disposing )
        {
            if ( disposing && ( this.components != null ) )
            {
                this.components.Dispose();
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
            this.SuspendLayout();
            // 
            // GeneralOptionsControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF( 8F, 16F );
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoScroll = true;
            this.Margin = new System.Windows.Forms.Padding( 4 );
            this.Name = "GeneralOptionsControl";
            this.Size = new System.Drawing.Size( 552, 224 );
            this.ResumeLayout( false );
        }

        #endregion
    }
}
