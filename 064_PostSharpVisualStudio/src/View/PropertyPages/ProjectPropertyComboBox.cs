/*
 * Drop-down bound to a project property. On the first SetValue it turns designer strings of the
 * form "Label|Value" into Item objects, then selects the item whose Value equals the loaded value.
 * GetValue returns the selected item's Value. When configurations disagree, a blank sentinel item
 * is inserted at index 0 and removed again on the next SetValue.
 */
using System;
using System.Windows.Forms;

namespace PostSharp.VisualStudio.View.PropertyPages
{
    internal class ProjectPropertyComboBox : ComboBox, IProjectPropertyControl
    {
        private class Item
        {
            public Item( string name, string value )
            {
                this.Name = name;
                this.Value = value;
            }

            public override string ToString()
            {
                return this.Name;
            }

            public string Name { get; private set; }
            public string Value { get; private set; }
        }

        /// <summary>
        /// The sentinel is found by reference, so another Item with empty strings is not treated as
        /// indeterminate.
        /// </summary>
        private static readonly Item indeterminateItem = new Item( "", "" );

        public ProjectProperty ProjectProperty
        {
            get; set;
        }

        private bool hasMultipleConfiguration;
        private bool itemsTransformed;

        /// <summary>
        /// The flag makes this run only once. Only the text after the first bar is used: "Build
        /// Time|OptimizeForBuildTime" becomes Name "Build Time" with Value "OptimizeForBuildTime",
        /// while "2.0" becomes Name and Value "2.0".
        /// </summary>
        private void TransformItems()
        {
            if ( this.itemsTransformed )
            {
                return;
            }

            this.itemsTransformed = true;

            for ( int i = 0; i < this.Items.Count; i++ )
            {
                string item = this.Items[i] as string;

                if ( item != null )
                {
                    string[] split = item.Split( '|' );
                    string name = split[0];
                    string value = split.Length > 1 ? split[1] : name;
                    this.Items[i] = new Item( name, value );
                }
            }
        }

        /// <summary>
        /// ValueChanged fires for every selection change, including the ones SetValue makes itself.
        /// </summary>
        protected override void OnSelectedIndexChanged( EventArgs e )
        {
            EventHandler handler = ValueChanged;
            if ( handler != null ) handler( this, EventArgs.Empty );
        }

        public ProjectPropertyComboBox()
        {
            this.DropDownStyle = ComboBoxStyle.DropDownList;
        }

        public void SetValue( ProjectPropertyValue value, bool hasMultipleConfiguration )
        {
            this.TransformItems();

            // This removes the sentinel left by an earlier load so it never stacks up. Reading
            // Items[0] requires the list to hold at least one item.
            if ( this.Items[0] == indeterminateItem )
            {
                this.Items.RemoveAt( 0 );
            }

            this.hasMultipleConfiguration = hasMultipleConfiguration;

            if ( this.hasMultipleConfiguration && value.Status == ProjectPropertyStatus.Indeterminate )
            {
                this.Items.Insert( 0, indeterminateItem );
                this.SelectedIndex = 0;
            }
            else
            {
                foreach ( Item item in this.Items )
                {
                    // The comparison is ordinal and case-sensitive. If nothing matches, for
                    // example a null or unlisted value, index 0 is selected, which is "Default" in
                    // every list on the settings page.
                    if ( string.Equals( item.Value, value.Value ) )
                    {
                        this.SelectedItem = item;
                        return;
                    }
                }

                this.SelectedIndex = 0;
            }
        }

        ProjectPropertyValue IProjectPropertyControl.GetValue()
        {
            // The cast relies on TransformItems having already replaced every string item with an
            // Item.
            Item item = (Item) this.SelectedItem;

            if ( item == indeterminateItem )
            {
                return new ProjectPropertyValue( ProjectPropertyStatus.Indeterminate );
            }
            else
            {
                return new ProjectPropertyValue( item.Value );
            }
        }

        public event EventHandler ValueChanged;
    }
}
