using System;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;

namespace PostSharp.HQ
{
    /// <summary>
    /// What the HQ program of the 3.x-4.3 line (105's <c>Main</c>, which calls this <see cref="App"/> by its full name)
    /// does with the application and 025's lacks: it runs the application on a window, tells when the window is loaded
    /// (to close the splash screen), and shows a balloon in the notification area that opens the window when clicked.
    /// Written from those callers.
    /// </summary>
    public partial class App
    {
        private Window window;
        private NotifyIcon notifyIcon;

        public event EventHandler WindowLoaded;

        public void OpenWindow( Window window, bool topmost = false )
        {
            this.window = window;
            this.window.Topmost = topmost;
            this.Dispatcher.BeginInvoke( DispatcherPriority.Loaded, new Action( this.OnWindowLoaded ) );
            this.Run( window );
        }

        private void OnWindowLoaded()
        {
            this.window.Activate();
            this.window.Topmost = false;
            this.WindowLoaded?.Invoke( this, EventArgs.Empty );
        }

        public void ShowNotifyIcon( string toolTipTitle, string toolTipMessage, ToolTipIcon toolTipIcon, Window window )
        {
            this.window = window;
            this.window.ShowInTaskbar = false;
            this.window.Visibility = Visibility.Hidden;
            this.window.ShowActivated = false;
            this.window.WindowState = WindowState.Minimized;
            this.window.StateChanged += ( sender, args ) => this.CloseNotifyIcon();

            this.notifyIcon = new NotifyIcon
            {
                Icon = Pictures.PostSharpIcon,
                BalloonTipText = toolTipMessage,
                BalloonTipTitle = toolTipTitle,
                BalloonTipIcon = toolTipIcon,
                Visible = true
            };
            this.notifyIcon.BalloonTipClicked += ( sender, args ) => this.OnBalloonClicked();
            this.notifyIcon.Click += ( sender, args ) => this.OnBalloonClicked();
            this.notifyIcon.BalloonTipClosed += ( sender, args ) =>
            {
                this.CloseNotifyIcon();
                this.Shutdown();
            };
            this.notifyIcon.ShowBalloonTip( 30000 );

            this.Run( window );
        }

        private void OnBalloonClicked()
        {
            this.CloseNotifyIcon();
            this.window.Closed += ( sender, args ) => this.Shutdown();
            this.window.ShowInTaskbar = true;
            this.window.ShowActivated = true;
            this.window.Show();
            this.window.WindowState = WindowState.Normal;
        }

        private void CloseNotifyIcon()
        {
            this.notifyIcon.Visible = false;
            this.notifyIcon.Dispose();
        }
    }
}
