/*
 * A WPF application that either opens a main window and keeps trying to bring it to the
 * foreground, or hides that window and shows a tray balloon that opens the window or a URL when
 * clicked. OpenWindow and ShowNotifyIcon both store the window in the shared field and then block
 * in Run until Shutdown. Dispatcher and AppDomain unhandled exceptions go through one
 * thread-static counter. While a report is in progress, or for an IOException, only a message box
 * is shown; otherwise the exception goes to ExceptionPackager.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Threading;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.UI.Views.Main;
using PostSharp.Sdk.User;
using MessageBox = System.Windows.MessageBox;
using Application = System.Windows.Application;
using ToolTipIcon = System.Windows.Forms.ToolTipIcon;

namespace PostSharp.Settings
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    [ThreadAffine]
    [Aggregatable]
    public partial class App : Application
    {
        private DispatcherTimer timer;
        private Window window;
        private string url;

        /// <summary>
        /// Per-thread depth of exception handling. A value above zero makes
        /// OnDispatcherUnhandledException show a message instead of starting another report.
        /// </summary>
        [ThreadStatic]
        static int exceptionHandlingCounter;

        static App()
        {
            // The four file version parts of this assembly form the Version passed to
            // ExceptionPackager.
            FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo( typeof(App).Assembly.Location );
            Version version = new Version( fileVersionInfo.FileMajorPart, fileVersionInfo.FileMinorPart, fileVersionInfo.FileBuildPart,
                                           fileVersionInfo.FilePrivatePart );

            ExceptionPackager.SetApplicationInfo( "PostSharp Settings", version, Sdk.ApplicationInfo.Build );
        }

        public App()
        {
            // The handlers are attached before InitializeComponent, so they are in place before
            // the XAML part of the application loads.
            this.DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;
            ExceptionHandler.ShowUserViewableException += OnShowUserViewableException;
            InitializeComponent();
        }

        public event EventHandler WindowLoaded;

        private void OnShowUserViewableException( object sender, ShowUserViewableExceptionEventArgs args )
        {
            ShowError( args.Exception.Message );
        }

        private static void OnAppDomainUnhandledException( object sender, UnhandledExceptionEventArgs e )
        {
            ReportException( (Exception)e.ExceptionObject );
        }

        /// <summary>
        /// Meant for a using block: each call adds one and disposing the cookie subtracts one. Two
        /// nested calls raise the counter 0→1→2, and it returns to 0 once both are disposed.
        /// </summary>
        public static IDisposable InExceptionHandling()
        {
            exceptionHandlingCounter++;
            return new InExceptionHandlingCookie();
        }

        private class InExceptionHandlingCookie : IDisposable
        {
            public void Dispose()
            {
                exceptionHandlingCounter--;
            }
        }

        /// <summary>
        /// Run blocks until Shutdown, so any setup must happen before it. SetupWindow only queues
        /// its work on the dispatcher.
        /// </summary>
        public void OpenWindow(Window window, bool topmost = false)
        {
            this.window = window;
            this.window.Topmost = topmost;
            SetupWindow( window );
            this.Run( window );
        }

        private void SetupWindow(Window window)
        {
            // Loaded priority makes OnWindowLoaded run after the window Run shows has been laid
            // out and loaded.
            this.Dispatcher.BeginInvoke( DispatcherPriority.Loaded, new Action( OnWindowLoaded ) );
            
            window.ShowInTaskbar = true;
        }

        [Dispatched]
        [Reentrant]
        private void ActivateWindow()
        {
            // An already active window no longer needs Topmost, which OpenWindow may have set.
            if (this.window.IsActive)
            {
                this.window.Topmost = false;
                return;
            }

            // Activate may return false. In that case a one-second timer retries this method until
            // activation succeeds. The null check keeps repeated failures from stacking timers.
            bool activated = this.window.Activate();
            if (!activated)
            {
                if (this.timer == null)
                {
                    this.timer = new DispatcherTimer( DispatcherPriority.Normal, this.Dispatcher );
                    this.timer.Tick += (a, b) =>
                                           {
                                               ActivateWindow();
                                           };
                    this.timer.Interval = TimeSpan.FromSeconds( 1 );
                    this.timer.Start();
                }
            }
            else
            {
                // On success the temporary Topmost is cleared and the retry timer is stopped and
                // discarded.
                this.window.Topmost = false;
                if (this.timer != null)
                {
                    this.timer.Stop();
                    this.timer = null;
                }
            }
        }

        [Reentrant]
        private void OnWindowLoaded()
        {
            ActivateWindow();
            // Raised after the first activation attempt, whether or not it succeeded.
            if (this.WindowLoaded != null)
                this.WindowLoaded( this, EventArgs.Empty );
        }

        private void ShowError( string message )
        {
            // With a window set, the message box is owned by it.
            if (this.window != null)
                MessageBox.Show( this.window, message, "PostSharp", MessageBoxButton.OK, MessageBoxImage.Error );
            else
                MessageBox.Show( message, "PostSharp", MessageBoxButton.OK, MessageBoxImage.Error );
        }

        private void OnDispatcherUnhandledException( object sender,
                                                     DispatcherUnhandledExceptionEventArgs args )
        {
            // Marking the exception handled keeps the application running after any exception.
            args.Handled = true;
            // A nonzero counter means this exception arose while another was being reported, so it
            // is only displayed rather than reported again.
            if (exceptionHandlingCounter > 0 || args.Exception is IOException)
            {
                ShowError( args.Exception.Message );
            }
            else
            {
                ReportException( args.Exception );
            }
        }

        private static void ReportException( Exception exception )
        {
            // While the counter is raised, dispatcher exceptions on this thread during reporting
            // go to ShowError.
            using (InExceptionHandling())
            {
                ExceptionPackager.ReportException( exception );
            }
        }

        /// <summary>
        /// The window stays hidden, minimized and out of the taskbar. Run still needs it to keep
        /// the message loop alive until a balloon event or the window's close.
        /// </summary>
        public void ShowNotifyIcon( string toolTipTitle, string toolTipMessage, ToolTipIcon toolTipIcon, Window window,
                                    string url )
        {
            this.window = window;
            this.window.ShowInTaskbar = false;
            this.window.Visibility = Visibility.Hidden;
            this.window.ShowActivated = false;
            this.window.WindowState = WindowState.Minimized;
            this.window.StateChanged += ( sender, args ) =>
                                            {
                                                CloseNotifyIcon();
                                            };

            this.url = url;
            this.notifyIcon = new NotifyIcon
                              {
                                  Icon = Pictures.PostSharpIcon,
                                  BalloonTipText = toolTipMessage,
                                  BalloonTipTitle = toolTipTitle,
                                  BalloonTipIcon = toolTipIcon,
                                  Visible = true
                              };

            this.notifyIcon.BalloonTipClicked += ( sender, args ) =>
                                                     {
                                                         OnBalloonClicked();
                                                     };

            this.notifyIcon.Click += ( o, eventArgs ) =>
                                         {
                                             OnBalloonClicked();
                                         };

            this.notifyIcon.BalloonTipClosed += NotifyIconOnBalloonTipClosed;
            // The timeout is in milliseconds.
            this.notifyIcon.ShowBalloonTip( 30000 );

            this.Run( window );
        }

        /// <summary>
        /// Closing the balloon without a click ends the application.
        /// </summary>
        private void NotifyIconOnBalloonTipClosed( object sender, EventArgs eventArgs )
        {
            CloseNotifyIcon();
            this.Shutdown();
        }


        /// <summary>
        /// A null url means the hidden window is revealed; otherwise the URL is started and the
        /// application exits.
        /// </summary>
        private void OnBalloonClicked()
        {
            CloseNotifyIcon();
            if (this.url == null)
                ShowWindow();
            else
                OpenUrl();
        }
        private void ShowWindow()
        {
            // Hooked only here, so closing the window revealed from the tray ends the application.
            this.window.Closed += OnWindowClosed;

            this.window.ShowInTaskbar = true;
            this.window.ShowActivated = true;
            this.window.Show();
            // Restores the window from the Minimized state set in ShowNotifyIcon. This raises
            // StateChanged, which calls CloseNotifyIcon again.
            this.window.WindowState = WindowState.Normal;
            this.window.Show();
        }

        private void OpenUrl()
        {
            Process.Start(url);
            Shutdown();
        }

        private NotifyIcon notifyIcon;

        [Reentrant]
        private void CloseNotifyIcon()
        {
            // Hiding before Dispose removes the icon from the tray. This can run more than once
            // for one icon, for example after a click followed by the window's state change.
            this.notifyIcon.Visible = false;
            this.notifyIcon.Dispose();
        }

        private void OnWindowClosed(object sender, EventArgs e)
        {
            Shutdown();
        }
    }
}
