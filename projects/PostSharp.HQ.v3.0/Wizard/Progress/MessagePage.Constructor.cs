namespace PostSharp.HQ.Wizard.Progress
{
    // 105's message page has no constructor (and its XAML is in no part); written from its caller, the registration
    // process, which ends on it: a final page with its label, caption and message.
    public partial class MessagePage
    {
        public MessagePage( IWizardController controller, string label, string message )
            : base( controller, true )
        {
            this.Label = label;
            this.Caption = message;
            this.Message = message;
            this.Content = new System.Windows.Controls.TextBlock { Text = message };
        }
    }
}
