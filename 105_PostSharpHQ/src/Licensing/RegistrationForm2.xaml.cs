/*
 * Registration form control that checks the required fields: four combo box selections and at
 * least one application type. Application types are kept as a name-to-checked dictionary seeded
 * with five categories, which the form reads through the registration process set as its data
 * context.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;

namespace PostSharp.HQ.Licensing
{
    class NumberChoice
    {
        public int? Value { get; set; }
        public string Description { get; set; }
    }

    public partial class RegistrationForm2 : UserControl
    {
        public RegistrationForm2()
        {
            this.InitializeComponent();
        }

          
        public bool Validate()
        {
            // Any one missing value gives the same generic message; nothing says which field is
            // empty.
            if (this.industriesComboBox.SelectedValue == null
                || this.jobRolesComboBox.SelectedValue == null
                || this.numberOfDevelopersComboBox.SelectedValue == null
                || !this.IsAnyApplicationChecked()
                || this.levelOfInterstComboBox.SelectedValue == null)
            {
                MessageBox.Show(Window.GetWindow(this), "Please provide a value for all required fields.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }

            return true;
        }

        private bool IsAnyApplicationChecked()
        {
            // The cast requires the control's DataContext to be a RegisterLicenseProcess, as the
            // pages set it on activation; any other context makes this throw.
            UserInformation userInformation = ((RegisterLicenseProcess) this.DataContext).RegistrationForm;
            return userInformation.ApplicationTypes.AnySelected();
        }
    }

    public class ApplicationTypes : AdvisableDictionary<string, bool>
    {
        public ApplicationTypes()
        {
            // All five categories start unchecked, so AnySelected returns false until the user
            // ticks one.
            this.Add( "Desktop", false );
            this.Add( "Mobile", false );
            this.Add( "Web", false );
            this.Add( "Server", false );
            this.Add( "Other", false );
        }

        public override string ToString()
        {
            // Keeps only checked entries and joins their names with commas and no spaces, so Web
            // and Server checked give their two names separated by one comma.
            return this.Where( pair => pair.Value ).Select( pair => pair.Key ).Aggregate( (l, r) => l + "," + r );
        }

        public bool AnySelected()
        {
            return this.Values.Any( value => value );
        }
    }
}
