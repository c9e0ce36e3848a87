/*
 * Stores the Aspect Explorer's display settings: a details flag, plus a sort order and a grouping
 * for each of the upper and lower panels. Each property reads and writes its own backing field,
 * with no validation, so any enum value is stored as given. Until set, fields hold their type
 * defaults: false and each enum's zero value.
 */
using System.Windows.Forms;
using PostSharp.Extensibility;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.Configuration
{
    /// <summary>
    /// PostSharp's Synchronized threading model runs calls on an instance one at a time, so getters
    /// and setters on different threads never interleave.
    /// </summary>
    [Synchronized]
    internal class AspectExplorerOptions : Options, IAspectExplorerOptions
    {

        private bool showDetails;
        public bool ShowDetails
        {
            get
            {
                return this.showDetails;
            }
            set
            {
                this.showDetails = value;
            }
        }

        /// <summary>
        /// Each panel keeps separate sort and grouping fields, so changing one panel never alters
        /// the other.
        /// </summary>
        private CodeSortOrder upperPanelSortOrder;
        public CodeSortOrder UpperPanelSortOrder
        {
            get
            {
                return this.upperPanelSortOrder;
            }
            set
            {
                this.upperPanelSortOrder = value;
            }
        }

        private CodeGrouping upperPanelGrouping;
        public CodeGrouping UpperPanelGrouping
        {
            get
            {
                return this.upperPanelGrouping;
            }
            set
            {
                this.upperPanelGrouping = value;
            }
        }

        private CodeSortOrder lowerPanelSortOrder;
        public CodeSortOrder LowerPanelSortOrder
        {
            get
            {
                return this.lowerPanelSortOrder;
            }
            set
            {
                this.lowerPanelSortOrder = value;
            }
        }

        private CodeGrouping lowerPanelGrouping;
        public CodeGrouping LowerPanelGrouping
        {
            get
            {
                return this.lowerPanelGrouping;
            }
            set
            {
                this.lowerPanelGrouping = value;
            }
        }
    }
}
