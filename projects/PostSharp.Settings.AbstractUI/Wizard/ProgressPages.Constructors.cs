using System;
using System.Windows;
using System.Windows.Controls;

namespace PostSharp.Settings.Wizard.Progress
{
    // The constructors of 119's progress pages, which the pages lack (their fields are set by them; the settings
    // program's copy of these constructors is for 034's pages); written from their callers (the progress process and
    // page, the wizard) and from the fields the pages read.

    public partial class ProgressPage
    {
        public ProgressPage( IWizardController controller, ProgressProcess process )
            : base( controller )
        {
            this.process = process;
            this.InitializeComponent();
            this.Label = process.Label;
            this.Caption = process.Caption;
            this.NextButtonEnabled = false;
            this.BackButtonEnabled = false;
        }
    }

    /// <summary>The last page, which tells that the steps have completed.</summary>
    public partial class DonePage
    {
        public DonePage( IWizardController controller, ProgressProcess process )
            : base( controller )
        {
            this.InitializeComponent();
            this.messageTextBlock.Text = "The operation has completed.";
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
            this.InitializeComponent();

            foreach ( var exception in exceptions )
            {
                this.panel.Children.Add( new TextBlock { Text = exception.Message, TextWrapping = TextWrapping.Wrap, Margin = separatingMargin } );
            }

            this.AddLogFileInformation();

            this.Label = "Error";
            this.Caption = "The operation has failed.";
            this.IsFinal = true;
            this.BackButtonEnabled = false;
            this.CancelButtonEnabled = false;
        }
    }

    /// <summary>A page that shows a message beside an icon.</summary>
    public partial class MessagePage
    {
        public MessagePage( IWizardController controller, string message, System.Drawing.Icon icon )
            : this( controller, message, icon, false )
        {
        }

        /// <summary>A message page, the last of the wizard when <paramref name="isFinal"/>; no image without <paramref name="icon"/>.</summary>
        public MessagePage( IWizardController controller, string message, System.Drawing.Icon icon, bool isFinal )
            : base( controller )
        {
            this.Message = message;
            this.Image = icon == null ? null : System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon( icon.Handle, Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions() );
            this.Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap };
            this.IsFinal = isFinal;
        }
    }
}

namespace PostSharp.Settings.Licensing
{
    public partial class LicenseWaitPage
    {
        public LicenseWaitPage( PostSharp.Settings.Wizard.IWizardController controller )
            : base( controller )
        {
            this.InitializeComponent();
            this.Label = "Please wait";
        }
    }
}
