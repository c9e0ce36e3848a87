using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace PostSharp.Settings.Wizard.Progress
{
    /// <summary>
    /// The page that lists the steps a progress process will run (those not hidden). 119 has no summary page, and
    /// 034's is tied to the extension installation tasks of its line; written from its caller, the progress process.
    /// </summary>
    public class SummaryPage : WizardPage
    {
        private readonly IProgressTaskProvider taskProvider;
        private readonly StackPanel panel = new StackPanel();

        public SummaryPage( IWizardController controller, IProgressTaskProvider taskProvider, string caption, string introText, bool includeElapsedTime )
            : base( controller )
        {
            this.taskProvider = taskProvider;
            this.Label = "Summary";
            this.Caption = caption ?? "The following steps will be performed.";
            this.panel.Children.Add( new TextBlock { Text = introText ?? "", TextWrapping = TextWrapping.Wrap } );
            this.Content = this.panel;
        }

        public override async Task OnActivatedAsync()
        {
            foreach ( IProgressTask task in ( await this.taskProvider.GetTasksAsync( true, CancellationToken.None ) ).Where( t => !( t is IHideable { IsHidden: true } ) ) )
            {
                this.panel.Children.Add( new TextBlock { Text = "• " + task.Caption, TextWrapping = TextWrapping.Wrap } );
            }

            await base.OnActivatedAsync();
        }
    }
}
