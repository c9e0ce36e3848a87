/*
 * Shows a yes/no choice for usage reporting, starts from the stored user setting, and writes the
 * choice back either when a button is checked while AutoSave is on or when Save is called.
 */
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using PostSharp.Patterns.Threading;
using PostSharp.Sdk.User;
using HqLinks = PostSharp.HQ.Links;
using HqWebBrowser = PostSharp.Settings.Utilities.WebBrowser;

namespace PostSharp.HQ.Ceip
{
  [ThreadAffine]
  public partial class CeipOptionsControl : UserControl
  {
    public CeipOptionsControl()
    {
      this.InitializeComponent();

      switch ( UserSettings.UsageReportingAction )
      {
        case ReportingAction.Yes:
          this.yesRadioButton.IsChecked = true;
          break;

        case ReportingAction.No:
          this.noRadioButton.IsChecked = true;
          break;
      }

      // AutoSave is still false while the stored choice is applied above, so any Checked handler
      // that runs during construction skips saving.
      this.AutoSave = true;
    }

    public bool AutoSave { get; set; }

    /// <summary>
    /// With AutoSave on, checking a button here also saves the choice.
    /// </summary>
    public void SetDefaultValue( bool value )
    {
      this.yesRadioButton.IsChecked = value;
      this.noRadioButton.IsChecked = !value;
    }

    private void YesRadioButton_OnChecked( object sender, RoutedEventArgs e )
    {
      if ( this.AutoSave )
      {
        this.Save();
      }
    }

    private void NoRadioButton_OnChecked( object sender, RoutedEventArgs e )
    {
      if ( this.AutoSave )
      {
        this.Save();
      }
    }

    public void Save()
    {
      // When neither button is checked, the stored setting is left unchanged.
      if ( this.noRadioButton.IsChecked.Value )
      {
        UserSettings.UsageReportingAction = ReportingAction.No;
      }
      else if ( this.yesRadioButton.IsChecked.Value )
      {
        UserSettings.UsageReportingAction = ReportingAction.Yes;
      }
    }

    private void ReadMoreHyperlink_OnClick( object sender, RoutedEventArgs e )
    {
      HqWebBrowser.OpenUrl( HqLinks.CeipTerms, "options" );
    }
  }
}
