/*
 * Shows a dialog where the user edits a set of areas of interest and learning hub options, both
 * bound through the dialog itself as data context. The constructor fills imported services and
 * takes an editable copy of the options, and the OK handler saves both and closes.
 */
using System.CodeDom.Compiler;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Licensing;
using PostSharp.VisualStudio.ComponentModel.Services;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.Licencing;

namespace PostSharp.VisualStudio.View.LearningHub
{
	/// <summary>
	/// Interaction logic for AreasOfInterestDialog.xaml
	/// </summary>
	[Aggregatable]
	[ThreadAffine]
	public partial class AreasOfInterestDialog
	{
		[Import]
		[Reference]
		IOptionsService optionsService;

		public AreasOfInterestDialog()
		{
			AreasOfInterest = new AreasOfInterestSet();
			InitializeComponent();
			this.DataContext = this;
			// This must run before the next line, which reads the imported options service.
			GlobalServiceProvider.SatisfyImportsNow( this );
			this.Options = (ILearningHubOptions) optionsService.LearningHubOptions.GetEditable();
		}

		[Reference]
		[Import]
		public ILicensingService LicensingService { get; private set; }

		[Reference]
		public ILearningHubOptions Options { get; private set; }

		public bool OpenOnStartup
		{
			// Reports true only when both the stored option is set and the license is an
			// evaluation.
			get { return this.Options.OpenOnStartup & LicensingService.IsEvaluation; }
			set
			{
				// Without an evaluation license, assignments are silently dropped.
				if ( LicensingService.IsEvaluation )
					this.Options.OpenOnStartup = value;
			}
		}

		[Reference]
		public AreasOfInterestSet AreasOfInterest { get; private set; }


		private void OkButton_OnClick( object sender, RoutedEventArgs e )
		{
			AreasOfInterest.Save();
			this.Options.Save();
			// Setting this closes the dialog and returns true to the caller.
			this.DialogResult = true;
			this.Close();
		}


		
	}
}
