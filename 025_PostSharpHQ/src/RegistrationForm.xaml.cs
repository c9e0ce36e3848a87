/*
 * A user control whose Validate method checks the form fields in order, stopping at the first
 * failure with an error message box and a false result.
 */
namespace PostSharp.HQ
{
    using System;
    using System.Text.RegularExpressions;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;

    /// <summary>
    /// Interaction logic for RegistrationForm.xaml
    /// </summary>
    public partial class RegistrationForm : UserControl
    {
        public RegistrationForm()
        {
            this.InitializeComponent();
        }

        public bool Validate()
        {
            // Whitespace-only input counts as empty because each value is trimmed before its
            // length is tested.
            if (this.firstNameTextBox.Text == null || this.firstNameTextBox.Text.Trim().Length == 0 ||
                this.lastNameTextBox.Text == null || this.lastNameTextBox.Text.Trim().Length == 0 ||
                this.emailTextBox.Text == null || this.emailTextBox.Text.Trim().Length == 0
                )
            {
                MessageBox.Show(Window.GetWindow(this), "Please provide a value for all required fields.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            // Check e-mail format.

            // Valid email: http://www.regular-expressions.info/email.html
            string email = this.emailTextBox.Text.Trim().ToLowerInvariant();

            string emailPattern = @"^[a-z0-9\!\#\$\%\&\'\*\+\/\=\?\^\_\`\{\|\}\~\-]+(?:\.[a-z0-9\!\#\$\%\&\'\*\+\/\=\?\^\_\`\{\|\}\~\-]+)*@(?:[a-z0-9](?:[a-z0-9\-]*[a-z0-9])?\.)+(?:[a-z]{2}|com|org|net|edu|gov|mil|biz|info|mobi|name|aero|asia|jobs|museum)$";
            if (!Regex.IsMatch(email, emailPattern, RegexOptions.IgnoreCase))
            {
                MessageBox.Show(Window.GetWindow(this), "Invalid email address.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            return true;
        }
	}
}
