/*
 * Edits one project property as text and reports it back as indeterminate, unmodified or newly
 * set. SetInitialValue loads the value and records the starting text. Typing non-empty text ends
 * the indeterminate state, and each text change raises ValueChanged. GetValue compares the current
 * text with the recorded starting text to pick the status.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Forms;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.View.PropertyPages
{
    [ThreadAffine]
    internal class ProjectPropertyTextBox : TextBox, IProjectPropertyControl
    {
        [Reference]
        [SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global")]
        public ProjectProperty ProjectProperty { get; set; }

        private bool isIndeterminate;
        private string initialValue;

        public event EventHandler ValueChanged;

        /// <summary>
        /// Overrides the <see cref="TextBox.OnTextChanged(EventArgs)"/> method.
        /// </summary>
        protected override void OnTextChanged(EventArgs e)
        {
            // Clearing the text never restores the indeterminate state: only non-empty text ends
            // it.
            if (!string.IsNullOrEmpty(this.Text))
            {
                isIndeterminate = false;
            }

            this.ValueChanged?.Invoke(this, EventArgs.Empty);
        }


        public void SetInitialValue(ProjectPropertyValue value, bool hasMultipleConfiguration)
        {
            if (value.Status == ProjectPropertyStatus.Indeterminate)
            {
                // Assigning Text raises OnTextChanged, so ValueChanged also fires while the
                // initial value is loaded.
                this.Text = "";
                isIndeterminate = true;
            }
            else
            {
                // The chained assignment stores initialValue before Text, so a ValueChanged
                // listener calling GetValue already sees Unmodified.
                this.Text = this.initialValue = value.Value ?? "";
                isIndeterminate = false;
            }

        }

        public ProjectPropertyValue GetValue()
        {
            if (isIndeterminate)
            {
                return new ProjectPropertyValue(ProjectPropertyStatus.Indeterminate, null);
            }

            // Ordinal, case-sensitive comparison: with initial "abc", text "abc" gives Unmodified
            // while "Abc" gives a new value; after an indeterminate start, initialValue stays
            // unset, so even empty text differs from it.
            return String.CompareOrdinal(this.Text, this.initialValue) == 0
                ? new ProjectPropertyValue(ProjectPropertyStatus.Unmodified, this.Text)
                : new ProjectPropertyValue(this.Text);
        }
    }
}
