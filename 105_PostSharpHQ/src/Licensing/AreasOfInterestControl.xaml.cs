/*
 * Checks the areas-of-interest selection held in the DataContext: Validate shows an error owned by
 * the parent window and returns false when nothing is selected, otherwise saves the set and
 * returns true.
 */
using System.Windows;
using System.Windows.Controls;
using PostSharp.Patterns.Threading;

namespace PostSharp.HQ.Licensing
{
    [ThreadAffine]
    public partial class AreasOfInterestControl: UserControl
  {
    public AreasOfInterestControl()
    {
      InitializeComponent();
    }

    public bool Validate()
    {
      if (!this.IsAnyProblemChecked())
      {
        MessageBox.Show(Window.GetWindow(this), "Please select at least 1 area of interest.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
        return false;
      }
            ((AreasOfInterestSet)DataContext).Save();
            return true;
    }

    private bool IsAnyProblemChecked()
    {
      return ((AreasOfInterestSet) this.DataContext).AnySelected();
    }
  }
}
