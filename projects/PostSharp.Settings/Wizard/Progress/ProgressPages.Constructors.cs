using System;
using System.Windows;
using System.Windows.Controls;

namespace PostSharp.Settings.Wizard.Progress
{
    // The constructors of the progress pages of the 6.7 wizard (034), which no copy of the pages holds (034's pages
    // lost them; 095's and 119's are other versions without them either); written from their callers (the progress
    // process, the progress page, the wizard) and from the fields the pages read.

    public partial class ProgressPage
    {
        public ProgressPage( IWizardController controller, ProgressProcess process )
            : base( controller )
        {
            this.InitializeComponent();
            this.process = process;
            this.Label = process.Label;
            this.Caption = process.Caption;
            this.NextButtonEnabled = false;
            this.BackButtonEnabled = false;
        }
    }

    public partial class SummaryPage
    {
        public SummaryPage( IWizardController controller, IProgressTaskProvider taskProvider, bool includeElapsedTime = false )
            : base( controller )
        {
            this.InitializeComponent();
            this.taskProvider = taskProvider;
            this.Label = "Summary";
            this.Caption = "Summary";
        }
    }

    /// <summary>The last page, which tells that the steps have completed.</summary>
    public partial class DonePage
    {
        public DonePage( IWizardController controller, ProgressProcess process )
            : base( controller )
        {
            this.messageTextBlock = new TextBlock { Text = process.CompletedMessage, TextWrapping = TextWrapping.Wrap };
            this.Content = this.messageTextBlock;
            this.Label = "Done";
            this.Caption = "Done";
            this.IsFinal = true;
            this.BackButtonEnabled = false;
            this.CancelButtonEnabled = false;
        }
    }

    /// <summary>The page that shows the errors of a step, with the log files that may tell more; the wizard ends there.</summary>
    public partial class ErrorPage
    {
        public ErrorPage( IWizardController controller, params Exception[] exceptions )
            : base( controller )
        {
            this.panel = new StackPanel();

            foreach ( var exception in exceptions )
            {
                this.panel.Children.Add( new TextBlock { Text = exception.Message, TextWrapping = TextWrapping.Wrap, Margin = separatingMargin } );
            }

            this.AddLogFileInformation();

            this.Content = new ScrollViewer { Content = this.panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            this.Label = "Error";
            this.Caption = "The operation has failed.";
            this.IsFinal = true;
            this.BackButtonEnabled = false;
            this.CancelButtonEnabled = false;
        }
    }
}

namespace PostSharp.Settings.Wizard.Progress
{
    using System.Drawing;
    using System.Windows.Interop;
    using System.Windows.Media.Imaging;

    /// <summary>A page that shows a message beside an icon (a warning before a package upgrade, for instance).</summary>
    public partial class MessagePage
    {
        public MessagePage( IWizardController controller, string message, Icon icon )
            : base( controller )
        {
            this.Message = message;
            this.Image = Imaging.CreateBitmapSourceFromHIcon( icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions() );

            var panel = new DockPanel();
            var image = new System.Windows.Controls.Image { Source = this.Image, Width = 32, Height = 32, Margin = new Thickness( 0, 0, 10, 0 ), VerticalAlignment = VerticalAlignment.Top };
            DockPanel.SetDock( image, Dock.Left );
            panel.Children.Add( image );
            panel.Children.Add( new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap } );
            this.Content = panel;
        }
    }
}
