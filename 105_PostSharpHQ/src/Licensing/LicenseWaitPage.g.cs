namespace PostSharp.HQ.Licensing {
    [PostSharp.Patterns.Model.NotifyPropertyChanged]
    [PostSharp.Patterns.Threading.ThreadAffine]
    internal partial class LicenseWaitPage : PostSharp.HQ.Wizard.WizardPage {
    }
}
