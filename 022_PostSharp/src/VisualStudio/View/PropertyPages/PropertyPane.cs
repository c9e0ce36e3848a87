/*
 * Provides a Windows Forms base pane that finds the property controls in its own control tree and
 * loads or saves their values through an IPropertyStorage. Each value change on those controls is
 * raised again as one PropertiesChanged event. The control list is rebuilt on each call by a
 * recursive walk. Because of this, load, save and event subscription all work on the controls that
 * are enabled at that moment.
 */
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;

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
            base.OnLoad( e );

            // Handlers are attached once, at load time, so controls that are added or enabled
            // later are not subscribed.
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
            // Load the properties.
            foreach ( var control in this.GetPropertyControls() )
            {
                // Properties are read one after another, awaiting each read before the next, in
                // tree order.
                var projectPropertyStatus = await propertyStore.GetPropertyAsync( control.ProjectProperty );
                control.SetInitialValue( projectPropertyStatus, propertyStore.HasMultipleConfigurations );
            }
        }

        public event EventHandler PropertiesChanged;

        private IReadOnlyList<IProjectPropertyControl> GetPropertyControls()
        {
            var list = new List<IProjectPropertyControl>();

            PopulatePropertyControls( this, list );

            return list;
        }

        private static void PopulatePropertyControls( Control control, List<IProjectPropertyControl> list )
        {
            // The root is tested before the Enabled check, so the pane itself is included even
            // when disabled.
            if ( control is IProjectPropertyControl projectPropertyControl )
            {
                list.Add( projectPropertyControl );
            }

            foreach ( Control innerControl in control.Controls )
            {
                // Skipping a disabled control also skips all of its descendants, so they are
                // neither loaded nor saved.
                if ( !innerControl.Enabled )
                {
                    continue;
                }

                PopulatePropertyControls( innerControl, list );
            }
        }

        public virtual async ValueTask SavePropertiesAsync( IPropertyStorage propertyStore )
        {
            // Save the properties.
            foreach ( var control in this.GetPropertyControls() )
            {
                var projectPropertyValue = control.GetValue();
                // Only values whose status is Set are written back; other statuses leave the
                // storage unchanged, but the control is still reset below.
                if ( projectPropertyValue.Status == ProjectPropertyStatus.Set )
                {
                    await propertyStore.SetPropertyAsync( control.ProjectProperty, projectPropertyValue.Value );
                }

                // Reset the dirty status of the control.
                control.SetInitialValue( projectPropertyValue, propertyStore.HasMultipleConfigurations );
            }
        }
        

        protected virtual void OnPropertiesChanged()
        {
            // With no subscribers the event is null and nothing is raised.
            this.PropertiesChanged?.Invoke( this, EventArgs.Empty );
        }
    }
}
