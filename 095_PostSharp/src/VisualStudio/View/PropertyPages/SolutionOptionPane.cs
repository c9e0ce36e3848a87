/*
 * Base control for a solution option pane: subclasses override the load and save hooks and call
 * OnPropertiesChanged to notify listeners of PropertiesChanged.
 */
using PostSharp.Patterns.Threading;
using System;
using System.Windows.Forms;

namespace PostSharp.VisualStudio.View.PropertyPages
{
    [ThreadAffine]
    public class SolutionOptionPane : UserControl
    {
        public string Title { get; set; }

        public virtual System.Threading.Tasks.ValueTask LoadOptionsAsync()
        {
            // A default ValueTask is already completed, so the base load does nothing.
            return default;
        }

        public virtual void SaveOptions()
        {
        }

        public event EventHandler PropertiesChanged;

        protected virtual void OnPropertiesChanged()
        {
            // With no subscribers nothing is invoked.
            this.PropertiesChanged?.Invoke( this, EventArgs.Empty );
        }
    }
}
