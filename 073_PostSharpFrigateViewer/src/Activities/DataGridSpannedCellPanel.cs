/*
 * Arranges a DataGrid row's cells. For rows without an outcome, the first cell is stretched over
 * the width of the second cell, and the second cell is hidden by arranging it at zero size. This
 * happens only while the first two columns are still in their original display order.
 */
using System.Windows;
using System.Windows.Controls;

namespace PostSharp.Frigate.Viewer.Activities
{
    public class DataGridSpannedCellPanel : DataGridCellsPanel
    {
        protected override Size ArrangeOverride( Size arrangeSize )
        {
            Size size = base.ArrangeOverride( arrangeSize );

            var data = (ActivityViewModel) this.DataContext;

            // Only rows lacking an outcome get the merged layout; other rows keep the base
            // arrangement.
            if ( !data.HasOutcome )
            {
                var dataGrid = this.FindParent<DataGrid>();
                if ( dataGrid.Columns[0].DisplayIndex != 0 || dataGrid.Columns[1].DisplayIndex != 1 )
                {
                    // Don't bother for the other columns for now.
                    return size;
                }

                UIElement cell0 = this.InternalChildren[0];
                UIElement cell1 = this.InternalChildren[1];

                // The combined width is taken from the sizes the base arrangement just rendered,
                // so base.ArrangeOverride must run first.
                cell0.Arrange( new Rect(new Point( 0, 0 ), new Size( cell0.RenderSize.Width + cell1.RenderSize.Width, cell0.RenderSize.Height ) ) );
                cell1.Arrange( new Rect( new Point( 0, 0 ), new Size( 0, 0 ) ) );


            }

            return size;
        }
    }
}
