/*
 * Checks a WPF registration form before it is used: Validate requires non-blank first name, last
 * name, email and company, then matches the trimmed, lower-cased email against a pattern. On the
 * first failure it shows an error box owned by the control's window and returns false.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using PostSharp.Aspects;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.HQ.Licensing
{
    [Aggregatable]
    [ThreadAffine]
    public partial class RegistrationForm : UserControl
    {
        protected RegistrationForm(ConstructorDepth __depth)
        {
            this.InitializeComponent();
            // OnInstanceConstructed runs only when __depth.IsZero holds, after InitializeComponent
            // has loaded the XAML controls.
            if ( __depth.IsZero )
                this.OnInstanceConstructed();
        }

        /// <summary>
        /// Validates form consistency.
        /// </summary>
        /// <returns>True if the form contains valid data.</returns>
        [SuppressMessage( "Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes" )]
        public bool Validate()
        {
            // The || chain stops at the first blank box, and one message covers all four fields.
            if ( this.IsTextBoxEmpty( this.firstNameTextBox ) ||
                 this.IsTextBoxEmpty( this.lastNameTextBox ) ||
                 this.IsTextBoxEmpty( this.emailTextBox ) ||
                 this.IsTextBoxEmpty( this.companyTextBox ) )
            {
                MessageBox.Show( Window.GetWindow( this ), "Please provide a value for all required fields.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand );

                return false;
            }

            // http://www.regular-expressions.info/email.html

            if ( !Regex.IsMatch( this.emailTextBox.Text.Trim().ToLowerInvariant(), @"^[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+(?:[a-z]{2,})$", RegexOptions.IgnoreCase ) )
            {
                MessageBox.Show( Window.GetWindow( this ), "Invalid email address.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand );

                return false;
            }

            // Reached only when every required field is filled and the email matches.
            return true;
        }


        /// <summary>
        /// Determines if a given <see cref="TextBox"/> contains non-whitespace characters.
        /// </summary>
        /// <param name="textBox">A <see cref="TextBox"/>.</param>
        /// <returns>True if the <paramref name="textBox"/> contains non-whitespace characters.</returns>
        private bool IsTextBoxEmpty( TextBox textBox )
        {
            // Returns true for null, empty or whitespace-only text.
            return textBox.Text == null || textBox.Text.Trim().Length == 0;
        }
    }
}
