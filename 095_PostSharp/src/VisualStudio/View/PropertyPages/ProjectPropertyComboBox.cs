/*
 * A Windows Forms drop-down list that edits one project property. Items written in the designer as
 * "name|value" strings become name/value items, and the incoming value chooses or builds the
 * selection. The selected item's value is then read back as a property value. SetInitialValue must
 * run before GetValue, because GetValue and FindItem cast every entry to Item. When configurations
 * disagree, a shared blank entry at the top marks the value as indeterminate.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.ErrorHandling;


namespace PostSharp.VisualStudio.View.PropertyPages
{
    [ThreadAffine]
    internal class ProjectPropertyComboBox : ComboBox, IProjectPropertyControl
    {
        private bool hasMultipleConfiguration;
        /// <summary>
        /// A single shared sentinel that is compared by reference, so it can be found and removed
        /// again later. Its empty name shows as a blank entry.
        /// </summary>
        static readonly Item indeterminateItem = new Item( "", "" );

        public ProjectPropertyComboBox()
        {
            this.DropDownStyle = ComboBoxStyle.DropDownList;
        }

        [Reference]
        public ProjectProperty ProjectProperty { get; set; }

        void TransformItems()
        {
            // For example, "Debug|dbg" becomes Name "Debug" and Value "dbg", while "Release" uses
            // "Release" for both. Entries that are already Item objects are skipped, so repeated
            // calls leave them unchanged.
            for ( var ii = 0; ii < Items.Count; ii++ )
            {
                if ( Items[ii] is string textItem )
                {
                    var splitTextItem = textItem.Split( '|' );
                    var name = splitTextItem[0];
                    var value = splitTextItem.Length > 1 ? splitTextItem[1] : name;

                    Items[ii] = new Item( name, value );
                }
            }
        }

        // NOTE: ValueChanged event is used rather than SelectedIndexChanged event because items can share the same name,
        // eg. when a default value is wished.
        public event EventHandler ValueChanged;

        protected override void OnSelectedIndexChanged( EventArgs e )
        {
            try
            {
                // Raises ValueChanged on every index change. Handler exceptions go to
                // ExceptionHandler instead of escaping into the message loop.
                this.ValueChanged?.Invoke(this, EventArgs.Empty);
            }
            catch ( Exception exception )
            {
                ExceptionHandler.OnException( exception );
            }
        }

        public void SetInitialValue( ProjectPropertyValue value, bool hasMultipleConfiguration )
        {
            this.TransformItems();

            // Remove "<Multiple Values>" item.
            if ( this.Items[0] == indeterminateItem )
            {
                this.Items.RemoveAt( 0 );
            }

            this.hasMultipleConfiguration = hasMultipleConfiguration;

            // Post# project and specific configuration is same - Post# project has multiple configurations.
            if ( hasMultipleConfiguration && value.Status == ProjectPropertyStatus.Indeterminate )
            {
                // The earlier removal ensures there is at most one sentinel, always at index 0.
                this.Items.Insert( 0, indeterminateItem );
                this.SelectedIndex = 0;
                return;
            }

            if ( value.Status == ProjectPropertyStatus.Default )
            {
                var property = this.FindItem( value.Value );
                // The first entry is treated as the default option.
                var defaultProperty = (Item)this.Items[0];

                // If there is an item with same value as '<Default>' item replace default item with it.
                if ( property != null && defaultProperty != null )
                {
                    // For example, default value "dbg" matching item "Debug" relabels the first
                    // entry "Default (Debug)" with an empty value. GetValue then returns an empty
                    // string for the default.
                    defaultProperty = new Item( "Default (" + property.Name + ")", "" );
                    this.Items[0] = defaultProperty;

                    this.SelectedIndex = 0;
                    this.Refresh();
                }
                else
                {
                    this.SelectedIndex = 0;
                }
            }
            else
            {
                this.SelectedItem = this.FindItem( value.Value );
            }
        }

        private Item FindItem( string value )
        {
            // Ordinal, case-sensitive match. SingleOrDefault throws if two items share the same
            // value.
            return this.Items.Cast<Item>().SingleOrDefault( i => string.Equals( i.Value, value ) );
        }

        ProjectPropertyValue IProjectPropertyControl.GetValue()
        {
            var item = (Item)this.SelectedItem;

            // Both no selection and the sentinel report Indeterminate with a null value.
            if ( item == null || item == indeterminateItem )
            {
                return new ProjectPropertyValue( ProjectPropertyStatus.Indeterminate, null );
            }

            return new ProjectPropertyValue( item.Value );
        }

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
    }
}
