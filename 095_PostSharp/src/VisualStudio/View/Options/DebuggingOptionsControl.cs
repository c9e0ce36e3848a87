/*
 * Options page for two debugger settings. Initialize subscribes to changes of the shared debugger
 * options, takes the object returned by GetEditable and fills the checkboxes from it. Apply writes
 * the checkboxes back to that object and saves it. Each checkbox shows the inverse of its setting,
 * so a checked box means aspects are stepped into or shown in the call stack.
 */
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Configuration;
using System;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Drawing;
using System.Windows.Forms;
#pragma warning disable 169, 414

namespace PostSharp.VisualStudio.View.Options
{
    [ThreadAffine]
    public class DebuggingOptionsControl : OptionsControl
    {
        [Import, Reference] private IOptionsService optionsService;

        [Reference] private IDebuggerOptions debuggingOptions;

        internal override string Caption { get { return "Debugging"; } }

        /// <summary>
        /// Must run before LoadProperties or OnApply, because debuggingOptions stays null until it
        /// is set here.
        /// </summary>
        internal override void Initialize()
        {
            this.optionsService.DebuggerOptions.Changed += this.OnOptionsChanged;
            this.debuggingOptions = (IDebuggerOptions)
                this.optionsService.DebuggerOptions.GetEditable();

            this.LoadProperties();
        }

        /// <summary>
        /// Overwrites the checkboxes from debuggingOptions, so any edits not yet applied are lost.
        /// </summary>
        private void OnOptionsChanged(object sender, EventArgs eventArgs)
        {
            this.LoadProperties();
        }

        internal override void OnApply()
        {
            base.OnApply();

            this.SaveProperties();
        }

        private void LoadProperties()
        {
            this.stepOverAspectsCheckbox.Checked = !this.debuggingOptions.StepOverAspects;
            this.filterCallStackCheckbox.Checked = !this.debuggingOptions.FilterCallStack;
        }

        /// <summary>
        /// For example, checking "Step into aspects" sets StepOverAspects to false. Save then
        /// persists both values.
        /// </summary>
        private void SaveProperties()
        {
            this.debuggingOptions.StepOverAspects = !this.stepOverAspectsCheckbox.Checked;
            this.debuggingOptions.FilterCallStack = !this.filterCallStackCheckbox.Checked;
            this.debuggingOptions.Save();
        }

        #region Component Designer generated code

        /// <summary>
        /// The designer container also owns the tooltip, so disposing the container releases the
        /// tooltip too.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.stepOverAspectsCheckbox = new System.Windows.Forms.CheckBox();
            this.toolTip = new System.Windows.Forms.ToolTip(this.components);
            this.filterCallStackCheckbox = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // stepOverAspectsCheckbox
            // 
            this.stepOverAspectsCheckbox.AutoSize = true;
            this.stepOverAspectsCheckbox.Location = new System.Drawing.Point(3, 3);
            this.stepOverAspectsCheckbox.Name = "stepOverAspectsCheckbox";
            this.stepOverAspectsCheckbox.Size = new System.Drawing.Size(108, 17);
            this.stepOverAspectsCheckbox.TabIndex = 2;
            this.stepOverAspectsCheckbox.Text = "Step into aspects";
            this.toolTip.SetToolTip(this.stepOverAspectsCheckbox, "Steps into aspect code when using Step Into.");
            this.stepOverAspectsCheckbox.UseVisualStyleBackColor = true;
            // 
            // filterCallStackCheckbox
            // 
            this.filterCallStackCheckbox.AutoSize = true;
            this.filterCallStackCheckbox.Location = new System.Drawing.Point(3, 26);
            this.filterCallStackCheckbox.Name = "filterCallStackCheckbox";
            this.filterCallStackCheckbox.Size = new System.Drawing.Size(174, 17);
            this.filterCallStackCheckbox.TabIndex = 6;
            this.filterCallStackCheckbox.Text = "Show aspect code in call stack";
            this.toolTip.SetToolTip(this.filterCallStackCheckbox, "Includes aspect codein the call stack.");
            this.filterCallStackCheckbox.UseVisualStyleBackColor = true;
            // 
            // DebuggingOptionsControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoScroll = true;
            this.Controls.Add(this.filterCallStackCheckbox);
            this.Controls.Add(this.stepOverAspectsCheckbox);
            this.Name = "DebuggingOptionsControl";
            this.Size = new System.Drawing.Size(300, 46);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ToolTip toolTip;
        private CheckBox stepOverAspectsCheckbox;
        private CheckBox filterCallStackCheckbox;
    }
}
