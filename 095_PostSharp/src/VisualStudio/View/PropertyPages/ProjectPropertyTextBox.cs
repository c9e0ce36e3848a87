/*
 * Text box editing one project property, telling an indeterminate value apart from empty text.
 * SetValue fills it from a ProjectPropertyValue and GetValue builds one back, while every text
 * change, whether typed or set by SetValue, raises ValueChanged. MainPropertyPage is a property
 * page exposed under a fixed COM GUID.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using EventHandler = System.EventHandler;


namespace PostSharp.VisualStudio.View.PropertyPages
{
    [ThreadAffine]
    internal  class ProjectPropertyTextBox : TextBox, IProjectPropertyControl
    {
        private bool isUndeterminate = false;

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            // Only non-empty text clears the flag, so clearing the box keeps an indeterminate
            // value indeterminate.
            if (!String.IsNullOrEmpty(this.Text))
                this.isUndeterminate = false;

            if (this.ValueChanged != null)
                this.ValueChanged(this, EventArgs.Empty);
        }

        public void SetValue(ProjectPropertyValue value, bool hasMultipleConfiguration)
        {
            if (value.Status == ProjectPropertyStatus.Indeterminate)
            {
                this.Text = "";
                this.isUndeterminate = true;
                return;
            }

            // A null value shows as empty text, and GetValue then returns an empty string rather
            // than null.
            this.Text = value.Value ?? "";
            this.isUndeterminate = false;
        }


        [Reference]
        public ProjectProperty ProjectProperty { get; set; }

        public event EventHandler ValueChanged;

        public ProjectPropertyValue GetValue()
        {
            // Stays indeterminate until non-empty text is entered.
            if (this.isUndeterminate)
                return new ProjectPropertyValue(ProjectPropertyStatus.Indeterminate);
            else
                return new ProjectPropertyValue(this.Text);
        }
    }

    [ThreadAffine]
    [Guid(Guid)]
    internal class MainPropertyPage : ProjectPropertyPage
    {
        /// <summary>
        /// Supplies the GUID for the class's Guid attribute.
        /// </summary>
        public const string Guid = "DD6B15C8-CFBA-4B35-B3EE-6D135DF7E94D";
    }
}
