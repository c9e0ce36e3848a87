/*
 * Binds a yes/no pair of radio buttons to the stored usage-reporting choice. The constructor shows
 * the current setting, and each Checked handler writes the selected choice straight back to
 * UserSettings. A hyperlink opens the terms page in an external browser.
 */
using System.Windows;
using System.Windows.Controls;
using PostSharp.Sdk.User;
using Links = PostSharp.HQ.Links;

namespace PostSharp.UI.Ceip
{
    public partial class CeipOptionsPage
    {
        public CeipOptionsPage()
        {
            this.InitializeComponent();

            // Any stored value other than Yes or No leaves both buttons unchecked.
            switch (UserSettings.UsageReportingAction)
            {
                case ReportingAction.Yes:
                    this.yesRadioButton.IsChecked = true;
                    break;

                case ReportingAction.No:
                    this.noRadioButton.IsChecked = true;
                    break;
            }
        }

        private void YesRadioButton_OnChecked(object sender, RoutedEventArgs e)
        {
            this.Update();
        }

        private void NoRadioButton_OnChecked(object sender, RoutedEventArgs e)
        {
            this.Update();
        }

        private void Update()
        {
            // No is tested before Yes, and nothing is written when neither button is checked.
            if (this.noRadioButton.IsChecked.Value)
            {
                UserSettings.UsageReportingAction = ReportingAction.No;
            }
            else if (this.yesRadioButton.IsChecked.Value)
            {
                UserSettings.UsageReportingAction = ReportingAction.Yes;
            }
        }

        private void ReadMoreHyperlink_OnClick(object sender, RoutedEventArgs e)
        {
            MainWindow.OpenExternalBrowser(Links.CeipTerms);
        }
    }
}
