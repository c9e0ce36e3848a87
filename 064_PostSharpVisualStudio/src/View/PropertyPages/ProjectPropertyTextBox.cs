/*
 * Text box bound to a project property. An indeterminate value is shown as empty text, and a flag
 * keeps GetValue reporting Indeterminate until the user enters some text.
 */
using System;
using System.Windows.Forms;

namespace PostSharp.VisualStudio.View.PropertyPages
{
    internal class ProjectPropertyTextBox : TextBox, IProjectPropertyControl
    {
        private bool isUndeterminate;

        protected override void OnTextChanged( EventArgs e )
        {
            // Clearing the box does not set the flag back, so an emptied box reports an empty
            // value, not Indeterminate.
            if (!string.IsNullOrEmpty(this.Text))
            {
                this.isUndeterminate = false;
            }

            EventHandler handler = this.ValueChanged;
            if ( handler != null )
            {
                handler( this, EventArgs.Empty );
            }
        }

        public void SetValue( ProjectPropertyValue value, bool hasMultipleConfiguration )
        {
            if ( value.Status == ProjectPropertyStatus.Indeterminate )
            {
                // Setting Text triggers OnTextChanged before the flag is set, so the handler
                // cannot undo it.
                this.Text = "";
                this.isUndeterminate = true;
            }
            else
            {
                // A null value is shown as "", so a later GetValue returns "" rather than null.
                this.Text = value.Value ?? "";
                this.isUndeterminate = false;
            }
        }

        public ProjectPropertyValue GetValue()
        {
            if (this.isUndeterminate)
            {
                return new ProjectPropertyValue(ProjectPropertyStatus.Indeterminate);
            }
            else
            {
                return new ProjectPropertyValue(this.Text);
            }
        }

        public ProjectProperty ProjectProperty
        {
            get; set;
        }

        public event EventHandler ValueChanged;
    }
}
