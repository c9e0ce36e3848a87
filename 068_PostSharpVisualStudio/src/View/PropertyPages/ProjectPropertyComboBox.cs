/*
 * Edits one project property through a drop-down list. Entries written as "value|name" strings are
 * converted into immutable items the first time SetValue runs. SetValue then picks the selection
 * from the property value's status. A blank placeholder is inserted when several configurations
 * disagree, and the first entry is relabeled "Default (...)" when the property is undefined.
 * GetValue reads the selected item back, and each selection change raises ValueChanged.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using PostSharp.Aspects;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.View.PropertyPages
{
    [ThreadAffine]
    internal class ProjectPropertyComboBox : ComboBox, IProjectPropertyControl
    {
        private bool hasMultipleConfiguration;

        public ProjectPropertyComboBox()
        {
            this.DropDownStyle = ComboBoxStyle.DropDownList;
        }

        [Reference]
        public ProjectProperty ProjectProperty { get; set; }

        public event EventHandler ValueChanged;

        [Immutable]
        private class Item
        {
            public Item( string name, string value )
            {
                this.Name = name;
                this.Value = value;
            }

            public string Name { get; private set; }

            public string Value { get; private set; }

            public override string ToString() => this.Name;
        }

        /// <summary>
        /// This single shared placeholder is recognized by reference, so a real entry with an empty
        /// name and value is never mistaken for it.
        /// </summary>
        static readonly Item indeterminateItem = new Item( "", "" );

        /// <summary>
        /// A string without '|' uses its value as its name: "1|Yes" gives value "1" and name "Yes",
        /// while "Debug" gives both as "Debug". Entries that are already items are skipped, so
        /// repeated calls change nothing.
        /// </summary>
        private void TransformItems()
        {
            for ( int i = 0; i < this.Items.Count; i++ )
            {
                if ( this.Items[i] is string )
                {
                    string[] parts = ((string) this.Items[i]).Split( new char[] { '|' } );

                    string value = parts[0];
                    string name = parts.Length > 1 ? parts[1] : value;

                    this.Items[i] = new Item( name, value );
                }
            }
        }

        /// <summary>
        /// Selection changes made by SetValue also pass through here, so ValueChanged fires for
        /// programmatic updates too.
        /// </summary>
        [OnException( typeof(Exception), FlowBehavior.RethrowException )]
        protected override void OnSelectedIndexChanged( EventArgs e )
        {
            if ( this.ValueChanged != null )
            {
                this.ValueChanged( this, EventArgs.Empty );
            }
        }

        public void SetValue( ProjectPropertyValue value, bool hasMultipleConfiguration )
        {
            // This must run first, because the Item casts below fail on raw strings.
            this.TransformItems();
            
            // Remove the indeterminate entry if it exists.
            if ( this.Items[0] == indeterminateItem )
            {
                this.Items.RemoveAt( 0 );
            }

            this.hasMultipleConfiguration = hasMultipleConfiguration;

            // With a single configuration, an indeterminate value skips this branch and is looked
            // up like a defined one.
            if ( this.hasMultipleConfiguration && value.Status == ProjectPropertyStatus.Indeterminate )
            {
                this.Items.Insert( 0, indeterminateItem );
                this.SelectedIndex = 0;
            }
            else if ( value.Status == ProjectPropertyStatus.Undefined )
            {
                // Find the item that matches the default value.
                Item matchItem = this.FindItem( value.Value );
                
                // The first entry acts as the default. It is relabeled with the matching entry's
                // name and given an empty value, so default "1" next to "1|Yes" shows "Default
                // (Yes)".
                Item defaultItem = (Item) this.Items[0];

                if ( matchItem != null && defaultItem != null )
                {
                    // Update the text of the description.
                    defaultItem = new Item( "Default (" + matchItem.Name + ")", "" );
                    this.Items[0] = defaultItem;
                    this.SelectedIndex = 0;

                    this.Refresh();
                }
                else
                {
                    // With no match, the first entry is selected and keeps its current label.
                    this.SelectedIndex = 0;
                }
            }
            else
            {
                // If no item holds this value, FindItem returns null and the selection is cleared.
                SelectedItem = this.FindItem( value.Value );
            }
        }

        private Item FindItem( string value )
        {
            // SingleOrDefault throws when two entries share a value.
            return this.Items.Cast<Item>().SingleOrDefault( i => string.Equals(i.Value, value) ) ;
        }

      

        ProjectPropertyValue IProjectPropertyControl.GetValue()
        {
            Item item = (Item)this.SelectedItem;

            // No selection and the placeholder both report Indeterminate with a null value.
            if ( item == null || item == indeterminateItem )
            {
                return new ProjectPropertyValue( ProjectPropertyStatus.Indeterminate, null );
            }
            else
            {
                return new ProjectPropertyValue( item.Value );
            }
        }
      
    }
}
