/*
 * Shows the user's usage-reporting choice as two radio buttons and writes changes back to
 * UserSettings. The constructor queues Load on the dispatcher instead of calling it directly. A
 * loading flag stops the Checked handlers from saving while Load is setting the buttons. Reload
 * calls UserSettings.Refresh and then Load. When AutoSave is off, checking a button changes
 * nothing in the settings.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using PostSharp.Patterns.Threading;
using PostSharp.Sdk.User;

namespace PostSharp.Settings.Ceip
{
  /// <summary>
  /// Interaction logic for CeipOptionsControl.xaml
  /// </summary>
  [ThreadAffine]
  public partial class CeipOptionsControl
  {
    public CeipOptionsControl()
    {
      InitializeComponent();

      // We use the dispatcher to defer loading settings.
      this.Dispatcher.BeginInvoke( DispatcherPriority.Normal, new Action( this.Load ) );
      this.AutoSave = true;
    }

    private bool loading;

    private void Load()
    {
      // Setting IsChecked raises the Checked handlers, and this flag keeps them from writing the
      // value straight back to UserSettings.
      this.loading = true;
      // Any other ReportingAction value leaves both radio buttons as they are.
      switch ( UserSettings.UsageReportingAction )
      {
        case ReportingAction.Yes:
          this.yesRadioButton.IsChecked = true;
          break;

        case ReportingAction.No:
          this.noRadioButton.IsChecked = true;
          break;
      }
      this.loading = false;
    }

    public bool AutoSave { get; set; }

    public void Reload()
    {
      // Refresh runs first so that Load reads the refreshed settings rather than the earlier
      // values.
      UserSettings.Refresh();
      Load();
    }



    private void YesRadioButton_OnChecked( object sender, RoutedEventArgs e )
    {
      if ( AutoSave && !this.loading )
      {
        this.Save();
      }
    }

    private void NoRadioButton_OnChecked( object sender, RoutedEventArgs e )
    {
      if ( AutoSave && !this.loading )
      {
        this.Save();
      }
    }

    private void Save()
    {
      // The No button is tested first, and when neither button is checked nothing is written.
      if ( noRadioButton.IsChecked.Value )
      {
        UserSettings.UsageReportingAction = ReportingAction.No;
      }
      else if ( yesRadioButton.IsChecked.Value )
      {
        UserSettings.UsageReportingAction = ReportingAction.Yes;
      }
    }


    private void ReadMoreHyperlink_OnClick( object sender, RoutedEventArgs e )
    {
      WebBrowser.OpenUrl( Links.CeipTerms, "options", null );
    }

    private void ResetDeviceIdHyperlink_OnClick( object sender, RoutedEventArgs e )
    {
      UserSettings.ResetDeviceId();
    }
  }
}
