/*
 * A Windows Forms pane that binds its nested property controls to a property store. LoadProperties
 * pushes each stored value into its control, SaveProperties writes values back, and any control's
 * ValueChanged raises PropertiesChanged. All three walk the control tree recursively, starting at
 * the pane itself.
 */
using System;
using System.Windows.Forms;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.View.PropertyPages
{
    [Aggregatable]
    [ThreadAffine]
    internal class PropertyPane : UserControl
    {
        public string Title { get; set; }

        public string HelpFile { get; set; } = "";

        public int HelpContext { get; set; }

        protected override void OnLoad( EventArgs e )
        {
            // Handlers are attached only once, when the pane loads, so controls added later or
            // disabled at that moment never report changes.
            ForEachPropertyControl( control => control.ValueChanged += this.OnValueChanged );
        }

        private void OnValueChanged( object sender, EventArgs e )
        {
            this.OnPropertiesChanged();
        }

        public virtual void LoadProperties( IPropertyStorage propertyStore )
        {
            // Each control receives its stored value along with whether the store spans several
            // configurations.
            ForEachPropertyControl(
                control => control.SetValue(
                    propertyStore.GetProperty( control.ProjectProperty ),
                    propertyStore.HasMultipleConfigurations ) );
        }

        private void ForEachPropertyControl( Action<IProjectPropertyControl> action )
        {
            ForEachPropertyControl( this, action );
        }

        private static void ForEachPropertyControl( Control control, Action<IProjectPropertyControl> action )
        {
            if (control is IProjectPropertyControl propertyControl)
            {
                action(propertyControl);
            }

            foreach (Control childControl in control.Controls)
            {
                // A disabled child is skipped together with its whole subtree, so nothing inside
                // it is loaded, saved or subscribed.
                if (childControl.Enabled)
                {
                    ForEachPropertyControl(childControl, action);
                }
            }
        }

        public virtual void SaveProperties( IPropertyStorage propertyStore )
        {
            ForEachPropertyControl(
                this,
                control =>
                    {
                        var projectPropertyValue = control.GetValue();

                        // Values with any other status are not written, leaving the store's
                        // current value unchanged.
                        if ( projectPropertyValue.Status == ProjectPropertyStatus.Set )
                        {
                            propertyStore.SetProperty( control.ProjectProperty, projectPropertyValue.Value );
                        }
                    } );
        }

        public event EventHandler PropertiesChanged;

        protected virtual void OnPropertiesChanged()
        {
            this.PropertiesChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
