/*
 * A WPF control that records acceptance of the license agreement and optional usage-reporting
 * consent. Its Process comes from the data context and supplies the agreement resources and the
 * audit flag. An accept-all checkbox checks every consent checkbox and remembers the earlier
 * states, and unchecking it restores them. Save writes the reporting choice back to the user
 * settings.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Serialization;
using PostSharp.Settings.Abstractions;
using PostSharp.Settings.Utilities;

namespace PostSharp.Settings.Licensing
{
	[NotifyPropertyChanged]
	[ThreadAffine]
	public partial class AcceptLicenseAgreementControl : UserControl, INotifyPropertyChanged
	{
		/// <summary>
		/// Each consent checkbox paired with its state just before accept-all was checked, so
		/// unchecking can put it back. The list is empty until accept-all is first checked.
		/// </summary>
		[Reference] private List<(CheckBox checkbox, bool? originalValue)> consentsBeforeAcceptAll;

		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged( string propertyName)
		{
			this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		public AcceptLicenseAgreementControl()
        {
			this.consentsBeforeAcceptAll = new List<(CheckBox checkbox, bool? originalValue)>();
			// Subscribed before InitializeComponent, so a data context set while the XAML loads
			// still reaches Process.
			this.DataContextChanged += this.OnDataContextChanged;
			this.InitializeComponent();

			// The reporting checkbox is shown unchecked only when reporting is not already On.
			// When it is On, the box stays hidden and Save changes nothing.
			if ( SettingsServices.Instance.UserSettings.UsageReportingAction != AbstractReportingAction.On )
			{
				this.ceipCheckBox.Visibility = Visibility.Visible;
				this.ceipCheckBox.IsChecked = false;
			}
			else
			{
				this.ceipCheckBox.Visibility = Visibility.Collapsed;
			}
		}

		public void Save()
		{
			if ( this.ceipCheckBox.Visibility == Visibility.Visible )
			{
				// An indeterminate (null) checkbox writes nothing, so the stored setting keeps its
				// value.
				if ( this.ceipCheckBox.IsChecked.HasValue )
				{
					SettingsServices.Instance.UserSettings.UsageReportingAction = this.ceipCheckBox.IsChecked.Value
						? AbstractReportingAction.On
						: AbstractReportingAction.Off;
				}
			}
		}

		bool isLicenseAgreementAccepted;

		[Reference]
		private RegisterLicenseProcess Process { get; set; }

		private void OnOpenAgreementHyperlinkClicked(object sender, RoutedEventArgs e)
		{
			// Reads Process, so the data context must already be a RegisterLicenseProcess.
			LicenseAgreementUtility.OpenLicenseAgreement(
				Window.GetWindow(this),
				this.Process.LicenseManager.Resources);
		}

		private void OnOpenLicenseAuditHyperlinkOnClicked(object sender, RoutedEventArgs e)
		{
			LicenseAgreementUtility.OpenLicenseAgreement(
				Window.GetWindow(this),
				this.Process.LicenseManager.Resources);
		}

		private void OnOpenPrivacyPolicyHyperlinkClicked(object sender, RoutedEventArgs e)
		{
			WebBrowser.OpenUrl(SettingsServices.Instance.WebLinks.PrivacyPolicy, "options", null);
		}

		public bool IsLicenseAgreementAccepted
		{
			get { return this.isLicenseAgreementAccepted; }
			set { this.isLicenseAgreementAccepted = value; }
		}

		/// <summary>
		/// ?? binds tighter than ?:, so a null Process counts as no audit required. AuditVisibility
		/// is then Collapsed and AuditInvisibility is Visible.
		/// </summary>
		public Visibility AuditVisibility => this.Process?.IsAuditRequired ?? false ? Visibility.Visible : Visibility.Collapsed;

		public Visibility AuditInvisibility => this.Process?.IsAuditRequired ?? false ? Visibility.Collapsed : Visibility.Visible;

		[SafeForDependencyAnalysis]
		public string ProductName => SettingsServices.Instance.UserSettings.AffectedProductNames;

		public bool IsValid
		{
			get
			{
				if ( !this.isLicenseAgreementAccepted )
					return false;
				return true;
			}
		}

		private void OnCeipHyperlinkClick( object sender, RoutedEventArgs e )
		{
			WebBrowser.OpenUrl( SettingsServices.Instance.WebLinks.CeipTerms, "options", null );
		}

		private void OnDataContextChanged( object sender, DependencyPropertyChangedEventArgs e )
		{
			this.Process = (RegisterLicenseProcess) e.NewValue;
		}

		private void OnAcceptAllCheckBoxChecked( object sender, RoutedEventArgs e )
		{
			// Clearing first keeps only the latest snapshot, so a second check does not pile up
			// older states.
			this.consentsBeforeAcceptAll.Clear();

			// Only checkboxes whose Tag is the string "Consent" are changed.
			foreach ( var checkbox in this.GetChildren().Where( c => c is CheckBox { Tag: "Consent" }).Cast<CheckBox>() )
			{
				this.consentsBeforeAcceptAll.Add((checkbox, checkbox.IsChecked));
				checkbox.IsChecked = true;
			}
		}

		private void OnAcceptAllCheckBoxUnchecked( object sender, RoutedEventArgs e )
		{
			// Restores each saved value, including null. The list is not cleared, so a later
			// uncheck replays the same snapshot.
			foreach ( var (checkbox, originalValue)  in this.consentsBeforeAcceptAll )
			{
				checkbox.IsChecked = originalValue;
			}
		}
	}
}
