using System.Windows.Controls;

namespace PostSharp.HQ.Wizard.Progress
{
    // 105's page has no constructor; this one is written from its callers (the wizard and the progress page branch
    // to it with the messages of what failed), and shows each message.
    public partial class ErrorPage
    {
        public ErrorPage( IWizardController controller, params string[] messages )
            : base( controller, true )
        {
            this.InitializeComponent();

            foreach ( string message in messages )
            {
                this.panel.Children.Add( new TextBlock { Text = message } );
            }
        }
    }
}
