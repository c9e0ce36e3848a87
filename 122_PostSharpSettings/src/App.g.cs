#pragma warning disable 1591

namespace PostSharp.Settings {
    
    
    /// <summary>
    /// App
    /// </summary>
    [global::PostSharp.Patterns.Threading.ThreadAffine]
    public partial class App : global::System.Windows.Application {
        
        private global::System.Windows.Threading.DispatcherTimer timer;
        
        private global::System.Windows.Window window;
        
        private string url;
        
        [global::System.ThreadStaticAttribute()]
        private static int exceptionHandlingCounter;
        
        private global::System.Windows.Forms.NotifyIcon notifyIcon;

        public App()
        {
            this.DispatcherUnhandledException += new global::System.Windows.Threading.DispatcherUnhandledExceptionEventHandler(this.OnDispatcherUnhandledException);
            global::System.AppDomain.CurrentDomain.UnhandledException += App.OnAppDomainUnhandledException;
            global::PostSharp.Settings.ErrorHandling.ExceptionHandler.ShowUserViewableException += this.OnShowUserViewableException;
            this.InitializeComponent();
        }

        private void OnShowUserViewableException(object sender, global::PostSharp.Settings.ErrorHandling.ShowExceptionEventArgs args)
        {
            this.ShowError(args.Exception.Message);
        }

        private static void OnAppDomainUnhandledException(object sender, global::System.UnhandledExceptionEventArgs e)
        {
            App.ReportException((global::System.Exception) e.ExceptionObject);
        }

        public static global::System.IDisposable InExceptionHandling()
        {
            ++exceptionHandlingCounter;
            return new InExceptionHandlingCookie();
        }

        public event global::System.EventHandler WindowLoaded;

        public void OpenWindow(global::System.Windows.Window window, bool topmost = false)
        {
            this.window = window;
            (this.window).Topmost = topmost;
            this.Dispatcher.BeginInvoke(global::System.Windows.Threading.DispatcherPriority.Loaded, new global::System.Action(this.OnWindowLoaded));
            this.Run(window);
        }

        [global::PostSharp.Patterns.Threading.Dispatched]
        private void OnActivateWindowDelayed()
        {
            this.ActivateWindow();
        }

        private void ActivateWindow()
        {
            if ((this.window).IsActive)
            {
                (this.window).Topmost = false;
                return;
            }
            else
            {
                if (!(this.window).Activate())
                {
                    if ((object)(this.timer) == null)
                    {
                        this.timer = new global::System.Windows.Threading.DispatcherTimer(global::System.Windows.Threading.DispatcherPriority.Normal, this.Dispatcher);
                        this.timer.Tick += (sender,e) => {
                            this.OnActivateWindowDelayed();
                        };
                        this.timer.Interval = global::System.TimeSpan.FromSeconds(1D);
                        this.timer.Start();
                    }
                }
                else
                {
                    (this.window).Topmost = false;
                    if ((object)(this.timer) != null)
                    {
                        this.timer.Stop();
                        this.timer = null;
                    }
                }
            }
        }

        [global::PostSharp.Patterns.Threading.Dispatched]
        private void OnWindowLoaded()
        {
            this.ActivateWindow();
            if ((object)(this.WindowLoaded) != null)
                this.WindowLoaded(this, global::System.EventArgs.Empty);
        }

        private void ShowError(string message)
        {
            if ((object)(this.window) != null)
                global::System.Windows.MessageBox.Show(this.window, message, "PostSharp", global::System.Windows.MessageBoxButton.OK, global::System.Windows.MessageBoxImage.Hand);
            else
                global::System.Windows.MessageBox.Show(message, "PostSharp", global::System.Windows.MessageBoxButton.OK, global::System.Windows.MessageBoxImage.Hand);
        }

        private void OnDispatcherUnhandledException(object sender, global::System.Windows.Threading.DispatcherUnhandledExceptionEventArgs args)
        {
            args.Handled = true;
            if (App.exceptionHandlingCounter > 0 || args.Exception is global::System.IO.IOException)
                this.ShowError(args.Exception.Message);
            else
                App.ReportException(args.Exception);
        }

        private static void ReportException(global::System.Exception exception)
        {
            using ((App.InExceptionHandling()))
                global::PostSharp.Sdk.User.ExceptionPackager.ReportException(exception);
        }

        private void OnWindowStateChanged()
        {
            this.CloseNotifyIcon();
        }

        public void ShowNotifyIcon(string toolTipTitle, string toolTipMessage, global::System.Windows.Forms.ToolTipIcon toolTipIcon, global::System.Windows.Window window, string url)
        {
            this.window = window;
            (this.window).ShowInTaskbar = false;
            (this.window).Visibility = global::System.Windows.Visibility.Hidden;
            (this.window).ShowActivated = false;
            (this.window).WindowState = global::System.Windows.WindowState.Minimized;
            (this.window).StateChanged += (sender,args) => {
                this.OnWindowStateChanged();
            };
            this.url = url;
            this.notifyIcon = new global::System.Windows.Forms.NotifyIcon() {Icon = global::PostSharp.Settings.Resources.CommonResources.PostSharpIcon, BalloonTipText = toolTipMessage, BalloonTipTitle = toolTipTitle, BalloonTipIcon = toolTipIcon, Visible = true};
            this.notifyIcon.BalloonTipClicked += (sender,args) => {
                this.OnBalloonClicked();
            };
            this.notifyIcon.Click += (sender,args) => {
                this.OnBalloonClicked();
            };
            this.notifyIcon.BalloonTipClosed += this.OnNotifyIconOnBalloonTipClosed;
            this.notifyIcon.ShowBalloonTip(30000);
            this.Run(window);
        }

        private void OnNotifyIconOnBalloonTipClosed(object sender, global::System.EventArgs eventArgs)
        {
            this.CloseNotifyIcon();
            this.Shutdown();
        }

        private void OnBalloonClicked()
        {
            this.CloseNotifyIcon();
            if ((object)(this.url) == null)
                this.ShowWindow();
            else
                this.OpenUrl();
        }

        private void ShowWindow()
        {
            (this.window).Closed += this.OnWindowClosed;
            (this.window).ShowActivated = true;
            (this.window).Show();
            (this.window).WindowState = global::System.Windows.WindowState.Normal;
            (this.window).Show();
        }

        private void OpenUrl()
        {
            global::System.Diagnostics.Process.Start(this.url);
            this.Shutdown();
        }

        private void CloseNotifyIcon()
        {
            this.notifyIcon.Visible = false;
            this.notifyIcon.Dispose();
        }

        private void OnWindowClosed(object sender, global::System.EventArgs e)
        {
            this.Shutdown();
        }

        private class InExceptionHandlingCookie : global::System.IDisposable
        {
            public void Dispose()
            {
                --App.exceptionHandlingCounter;
            }
        }
    }
}

#pragma warning restore 1591
