namespace PostSharp.Settings.Wizard
{
    public partial class WizardPage
    {
        /// <summary>
        /// Buttons that a page puts beside the wizard's own (the licence error page's "previous" button). No copy of the
        /// page declares it; written from the XAML that sets it.
        /// </summary>
        public object BottomButtons { get; set; }
    }
}
