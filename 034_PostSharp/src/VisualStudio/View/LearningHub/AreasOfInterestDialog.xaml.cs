/*
 * Shows a dialog for choosing areas of interest and learning hub options. The dialog stays
 * disabled until the imported options and licensing services are available. It then binds to
 * itself and takes an editable options object. OK saves both the areas and the options before
 * closing.
 */
using System;
using System.Threading.Tasks;
using PostSharp.Patterns.Model;
using System.Windows;
using PostSharp.Extensibility;
using PostSharp.Patterns.Threading;
using PostSharp.Serialization;
using PostSharp.Settings.Licensing;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.Licencing;
using PostSharp.VisualStudio.Services.Locator;
using PostSharp.VisualStudio.ForwardedXaml.PlatformUI;

namespace PostSharp.VisualStudio.View.LearningHub
{
 /// <summary>
 /// Interaction logic for AreasOfInterestDialog.xaml
 /// </summary>
 [ThreadAffine]
 public partial class AreasOfInterestDialog : DialogWindow
 {
    [Import]
    private AsyncRef<ILearningHubOptions> readOnlyOptions { get; set; }

    [Import]
    private AsyncRef<ILicensingService> LicensingService { get; set; }

    [Reference]
    public ILearningHubOptions Options { get; private set; }

    public bool OpenOnStartup
    {
        // Reads true only when the stored option is set and the license is an evaluation.
        get => Options.OpenOnStartup & LicensingService.Value.IsEvaluation;
        set
        {
            // Outside evaluation, writes are ignored and the stored option stays unchanged.
            if ( LicensingService.Value.IsEvaluation )
            {
                Options.OpenOnStartup = value;
            }
        }
    }

     [Reference]
     public AreasOfInterestSet AreasOfInterest { get; private set; }

     public AreasOfInterestDialog()
     {
         this.AreasOfInterest = new AreasOfInterestSet();
         this.InitializeComponent();

         // Stays disabled until InitializeAsync assigns Options, so no control is used before it
         // exists.
         this.IsEnabled = false;
         // Not awaited, so the constructor returns while initialization continues.
         this.InitializeAsync();
     }
     
     [GenerateAsync]
     private async Task InitializeAsync()
     {
         await this.readOnlyOptions.WhenAvailableAsync();
         await this.LicensingService.WhenAvailableAsync();
         this.DataContext = this;

         this.Options = (ILearningHubOptions) (await this.readOnlyOptions.GetValueAsync()).GetEditable();
         this.IsEnabled = true;
     }


     private void OkButton_OnClick( object sender, RoutedEventArgs e )
     {
         this.AreasOfInterest.Save();
         // Saves the editable object obtained from GetEditable during initialization.
         this.Options.Save();
         this.DialogResult = true;
         this.Close();
     }
 }
}
