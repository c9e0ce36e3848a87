/*
 * Hosts project property editor controls in a Windows Forms pane and moves their values to and
 * from an IPropertyStorage. The control tree is walked recursively for IProjectPropertyControl
 * instances. LoadProperties fills each control from storage, SaveProperties writes back only
 * values marked Set, and each ValueChanged hooked at load time is forwarded as PropertiesChanged.
 */
namespace PostSharp.VisualStudio.View.PropertyPages
{
    using System;
    using System.Windows.Forms;

    internal class PropertyPane : UserControl
    {
        public PropertyPane()
        {
            this.HelpFile = "";
        }

        public string Title { get; set; }
        public string HelpFile { get; set; }
        public int HelpContext { get; set; }

        protected override void OnLoad( EventArgs e )
        {
            // Subscriptions are made once on load, so property controls that are disabled at that
            // moment are never hooked.
            this.ForEachPropertyControl(
                control => control.ValueChanged += this.OnValueChanged );
        }

        private void OnValueChanged( object sender, EventArgs e )
        {
            this.OnPropertiesChanged();
        }

        public virtual void LoadProperties( IPropertyStorage propertyStore )
        {
            // Each control receives its stored value together with the storage's
            // HasMultipleConfigurations flag.
            this.ForEachPropertyControl( control => control.SetValue( propertyStore.GetProperty(control.ProjectProperty) ,  propertyStore.HasMultipleConfigurations ) );
        }

        private void ForEachPropertyControl(Action<IProjectPropertyControl> action)
        {
            ForEachPropertyControl(this, action);
        }

        private static void ForEachPropertyControl(Control control, Action<IProjectPropertyControl> action )
        {
            // The starting control is tested even when disabled; only disabled children are
            // skipped, and with each one its entire subtree.
            IProjectPropertyControl controlAssertion = control as IProjectPropertyControl;
            if (controlAssertion != null)
                action(controlAssertion);
            
            foreach (Control childControl in control.Controls)
                if (childControl.Enabled)
                    ForEachPropertyControl(childControl, action);
    

        }

        public virtual void SaveProperties( IPropertyStorage propertyStore )
        {
            ForEachPropertyControl(this,
                control =>
                    {
                        ProjectPropertyValue value = control.GetValue();
                        // Values with any status other than Set are not written, so the stored
                        // property keeps its current value.
                        if (value.Status == ProjectPropertyStatus.Set)
                            propertyStore.SetProperty( control.ProjectProperty, value.Value );
                    });

        }

        /// <summary>
        /// Raised when the condition of a property managed by the control has
        /// changed.
        /// </summary>
        public event EventHandler PropertiesChanged;

        /// <summary>
        /// Raise the <see cref="PropertiesChanged"/> event.
        /// </summary>
        protected virtual void OnPropertiesChanged()
        {
            // With no subscribers the event field is null, so the check avoids a
            // NullReferenceException.
            if (PropertiesChanged != null)
                PropertiesChanged(this, EventArgs.Empty);
        }


    }
}
