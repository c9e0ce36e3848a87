/*
 * Shows and edits the stored error-reporting choice (ask, automatic or never) and an optional
 * email address. The constructor copies UserSettings into three radio buttons and the email
 * controls. Each radio Checked handler funnels into Update, which saves the choice and enables or
 * clears the email check box. Text edits are saved to UserSettings.Email as they are typed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using PostSharp.Sdk.User;

namespace PostSharp.UI.Ceip
{
    public partial class ProblemReportingOptionsPage
    {
        public ProblemReportingOptionsPage()
        {
            this.InitializeComponent();

            switch (UserSettings.ErrorReportingAction)
            {
                case ReportingAction.Ask:
                    this.askAlwaysRadioButton.IsChecked = true;
                    break;

                case ReportingAction.Yes:
                    this.autoRadioButton.IsChecked = true;
                    break;

                case ReportingAction.No:
                    this.neverRadioButton.IsChecked = true;
                    break;

            }

            // The check box is ticked and the text filled only when an address is stored.
            // Otherwise both keep the state set in markup.
            if (!String.IsNullOrEmpty(UserSettings.Email))
            {
                this.emailCheckBox.IsChecked = true;
                this.emailTextBox.Text = UserSettings.Email?? "";
            }
        }


        /// <summary>
        /// Tests the buttons in the order ask, auto, never. Never unticks and disables the email
        /// check box, while the other two re-enable it. UserSettings.Email itself is not cleared
        /// here.
        /// </summary>
        private void Update()
        {
            if (this.askAlwaysRadioButton.IsChecked.Value)
            {
                UserSettings.ErrorReportingAction = ReportingAction.Ask;
                this.emailCheckBox.IsEnabled = true;
            }
            else if (this.autoRadioButton.IsChecked.Value)
            {
                UserSettings.ErrorReportingAction = ReportingAction.Yes;
                this.emailCheckBox.IsEnabled = true;
            }
            else if (this.neverRadioButton.IsChecked.Value)
            {
                UserSettings.ErrorReportingAction = ReportingAction.No;
                this.emailCheckBox.IsChecked = false;
                this.emailCheckBox.IsEnabled = false;
            }
        }

        private void AskAlwaysRadioButton_OnChecked(object sender, RoutedEventArgs e)
        {
            Update();
        }

        private void NeverRadioButton_OnChecked(object sender, RoutedEventArgs e)
        {
            Update();
        }

        private void AutoRadioButton_OnChecked(object sender, RoutedEventArgs e)
        {
            Update();
        }

        private void EmailTextBox_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // Every change saves the whole text, so emptying the box stores an empty string.
            UserSettings.Email = this.emailTextBox.Text;
        }
    }
}
