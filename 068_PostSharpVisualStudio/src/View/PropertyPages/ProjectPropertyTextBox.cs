/*
 * Text box that edits one project property and shows an indeterminate value as empty text.
 * SetValue loads a value and sets a mark when its status is indeterminate; typing non-empty text
 * clears that mark and raises ValueChanged; GetValue reports indeterminate only while the mark
 * remains set.
 */
using System;
using System.Windows.Forms;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;


namespace PostSharp.VisualStudio.View.PropertyPages
{
    [Aggregatable]
    [ThreadAffine]
    internal class ProjectPropertyTextBox : TextBox, IProjectPropertyControl
    {
        /// <summary>
        /// Tells an indeterminate value apart from a real empty string, since both display as empty
        /// Text.
        /// </summary>
        private bool isUndeterminate;

        [Reference]
        public ProjectProperty ProjectProperty { get; set; }

        public event EventHandler ValueChanged;
        protected override void OnTextChanged( EventArgs e )
        {
            try
            {
                // Empty text leaves the mark as it was.
                if ( !string.IsNullOrEmpty( this.Text ) )
                {
                    this.isUndeterminate = false;
                }

                if ( ValueChanged != null )
                {
                    ValueChanged( this, EventArgs.Empty );
                }
            }
            catch ( Exception exception )
            {
                // Failures in handlers are logged rather than thrown out of the text-change
                // notification.
                Logger.Error.LogException( exception );
            }
        }

        public void SetValue( ProjectPropertyValue value, bool hasMultipleConfiguration )
        {
            if ( value.Status == ProjectPropertyStatus.Indeterminate )
            {
                this.Text = "";
                this.isUndeterminate = true;
            }
            else
            {
                this.Text = value.Value ?? "";
                this.isUndeterminate = false;
            }
        }

        public ProjectPropertyValue GetValue()
        {
            return this.isUndeterminate
                ? new ProjectPropertyValue( ProjectPropertyStatus.Indeterminate, null )
                : new ProjectPropertyValue( this.Text );
        }
    }
}
