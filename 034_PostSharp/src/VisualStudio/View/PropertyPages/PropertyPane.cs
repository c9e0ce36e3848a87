/*
 * A WinForms pane that collects the IProjectPropertyControl instances in its control tree and
 * moves their values to and from an IPropertyStorage. On load it subscribes to each control's
 * ValueChanged and re-raises it as PropertiesChanged. LoadPropertiesAsync reads each control's
 * property from the store and sets it as the initial value. SavePropertiesAsync writes only values
 * whose status is Set, then resets every control's initial value. The control list is rebuilt on
 * each call.
 */
using System;
using System.Collections.Generic;
using System.Security.Permissions;
using System.Threading.Tasks;
using System.Windows.Forms;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.View.PropertyPages
{
    [ThreadAffine]
    internal class PropertyPane : UserControl
    {
        public string Title { get; set; }

        public string HelpFile { get; set; } = "";

        public int HelpContext { get; set; }

        protected override void OnLoad( EventArgs e )
        {
            foreach ( var control in this.GetPropertyControls() )
            {
                control.ValueChanged += this.OnValueChanged;
            }
        }

        private void OnValueChanged( object sender, EventArgs e )
        {
            this.OnPropertiesChanged();
        }

        public virtual async ValueTask LoadPropertiesAsync( IPropertyStorage propertyStore )
        {
            foreach ( var control in this.GetPropertyControls() )
            {
                // Reads are awaited one at a time, so controls load in tree order.
                var value = await propertyStore.GetPropertyAsync( control.ProjectProperty );
                control.SetInitialValue( value, propertyStore.HasMultipleConfigurations );
            }
        }

        private IReadOnlyList<IProjectPropertyControl> GetPropertyControls()
        {
            var list = new List<IProjectPropertyControl>();
            PopulatePropertyControls( this, list );
            return list;
        }

        private static void PopulatePropertyControls( Control control, List<IProjectPropertyControl> list )
        {
            if ( control is IProjectPropertyControl projectPropertyControl )
            {
                list.Add( projectPropertyControl );
            }

            foreach ( Control childControl in control.Controls )
            {
                // A disabled child is skipped together with its whole subtree, so none of its
                // controls are subscribed, loaded or saved; the root itself is added without this
                // check.
                if ( childControl.Enabled )
                {
                    PopulatePropertyControls( childControl, list );
                }
            }
        }

        public virtual async ValueTask SavePropertiesAsync( IPropertyStorage propertyStore )
        {
            foreach ( var control in this.GetPropertyControls() )
            {
                var value = control.GetValue();

                // Values with any other status are left unwritten in the store.
                if ( value.Status == ProjectPropertyStatus.Set )
                {
                    await propertyStore.SetPropertyAsync( control.ProjectProperty, value.Value );
                }


                // Runs for every control, written or not, so the value just saved becomes the
                // control's new initial value.
                control.SetInitialValue( value, propertyStore.HasMultipleConfigurations );
            }
        }

        public event EventHandler PropertiesChanged;

        protected virtual void OnPropertiesChanged()
        {
            this.PropertiesChanged?.Invoke( this, EventArgs.Empty );
        }
    }
}
