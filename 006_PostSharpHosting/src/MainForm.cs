/*
 * Runs a tray notification icon and a small minimized dialog on a dedicated STA thread, and lets
 * the user or the host shut the process down. OpenNotificationIcon starts that thread; it builds
 * the form, publishes it in a static field and sets an event, so GetInstance on other threads can
 * obtain it or wait for it. Application.Run then pumps messages until the form closes, after which
 * the form is disposed and the field cleared. Other threads queue balloon tips through
 * EnqueueNotification or close the form through CloseNotificationIcon, and both marshal their work
 * onto the GUI thread. Closing the form and the Exit and license commands all invoke the shutdown
 * delegate given at start.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Threading;
using System.ComponentModel;
using PostSharp.Sdk;
using PostSharp.Sdk.User;
using DrawingRectangle = System.Drawing.Rectangle;
#endregion

namespace PostSharp.Hosting
{
    internal class MainForm : Form
    {
        /// <summary>
        /// With bRevert false, returns the handle of the window's own system menu so its items can
        /// be modified.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [DllImport("user32.dll")]
        private static extern int EnableMenuItem(IntPtr hMenu, uint wIDEnableItem, uint wEnable);

        /// <summary>
        /// SC_CLOSE is the Close command of the system menu; MF_GRAYED disables and grays it, and
        /// because MF_BYCOMMAND is zero the item is matched by command ID.
        /// </summary>
        private const uint SC_CLOSE = 0xF060;
        private const uint MF_GRAYED = 0x1;
// ReSharper disable FieldCanBeMadeReadOnly.Local

        private volatile bool closing;
        // ReSharper restore FieldCanBeMadeReadOnly.Local
        private static volatile MainForm mainFormInstance;
        /// <summary>
        /// Filled from any thread and drained on the GUI thread, so every access locks on the queue
        /// itself.
        /// </summary>
        private readonly Queue<NotifyIconBallonTip> notificationQueue = new Queue<NotifyIconBallonTip>();
        /// <summary>
        /// The tip shown last; a balloon click opens its Url.
        /// </summary>
        private NotifyIconBallonTip currentNotification;
        private Action shutdownAction;
        /// <summary>
        /// Reading Handle in the constructor forces the window handle to be created before the menu
        /// is fetched.
        /// </summary>
        private readonly IntPtr hMenu;

        public MainForm()
        {
            InitializeComponent();

            // Disable close button.
            hMenu = GetSystemMenu(Handle, false);
        }

        /// <summary>
        /// Starting minimized keeps the dialog out of sight when Application.Run shows it; the tray
        /// text replaces the designer's default.
        /// </summary>
        private static MainForm CreateForm(Action shutdownAction)
        {
            MainForm form = new MainForm();


            form.WindowState = FormWindowState.Minimized;
            form.shutdownAction = shutdownAction;
            form.notifyIcon.Text = ApplicationInfo.BannerName;

            return form;
        }

        /// <summary>
        /// Set once by the GUI thread after the form is published and never reset here, so later
        /// waits return at once.
        /// </summary>
        private static readonly ManualResetEvent mainFormReady = new ManualResetEvent(false);
        /// <summary>
        /// Lets GetInstance tell apart an icon that was never opened, which yields null at once,
        /// from one that is still starting.
        /// </summary>
        private static volatile bool mainFormOpening;

        /// <summary>
        /// Returns null if no icon was ever opened. Otherwise it returns the published form, or
        /// blocks until the GUI thread signals when wait is true. Once the form has closed and the
        /// field is cleared, it returns null even with wait, because the event stays set.
        /// </summary>
        public static MainForm GetInstance(bool wait)
        {
            if (!mainFormOpening) return null;

            MainForm result = mainFormInstance;
            if (result != null)
            {
                return result;
            }
            if (wait)
            {
                mainFormReady.WaitOne();
            }
            return mainFormInstance;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            // Grays the Close item again each time the form paints.
            EnableMenuItem(hMenu, SC_CLOSE, MF_GRAYED);
        }

        protected override void OnResize(EventArgs e)
        {
            EnableMenuItem(hMenu, SC_CLOSE, MF_GRAYED);
            base.OnResize(e);
        }

        /// <summary>
        /// Returns without waiting for the form to exist; callers that need it use
        /// GetInstance(true). Windows Forms requires the STA apartment.
        /// </summary>
        public static void OpenNotificationIcon(Action shutdownAction)
        {
            mainFormOpening = true;
            Thread thread = new Thread(GuiThreadMain) {Name = "GUI Thread"};
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start(shutdownAction);
        }

        /// <summary>
        /// Does nothing if no icon was opened or the form is already closing.
        /// </summary>
        public static void CloseNotificationIcon()
        {
            if (!mainFormOpening) return;
            MainForm mainForm = GetInstance(true);
            if (mainForm == null || mainForm.closing) return;

            if (mainForm.Handle != IntPtr.Zero)
            {
                try
                {
                    // Hiding the icon and closing must run on the GUI thread, which Invoke waits
                    // for.
                    mainForm.Invoke(
                        (Action) delegate
                                     {
                                         mainForm.notifyIcon.Visible = false;
                                         mainForm.Close();
                                     }
                        );
                }
                catch (InvalidOperationException)
                {
                    // If Invoke fails with InvalidOperationException, the whole process ends with
                    // exit code 0.
                    Environment.Exit(0);
                }
            }
            else
            {
                // Without a handle, it only marks the form so that OnLoad closes it as soon as it
                // loads.
                mainForm.closing = true;
            }

        }

        protected override void OnLoad(EventArgs e)
        {
            if (closing) Close();
        }

        /// <summary>
        /// Takes object because a thread start parameter is untyped. The barrier makes the assigned
        /// instance visible before waiters are released, and the finally block clears the field so
        /// that GetInstance later returns null.
        /// </summary>
        private static void GuiThreadMain(object shutdownAction)
        {
            mainFormInstance = CreateForm((Action) shutdownAction);
            Thread.MemoryBarrier();
            mainFormReady.Set();
            try
            {
                System.Windows.Forms.Application.Run(mainFormInstance);
            }
            finally
            {
                mainFormInstance.Dispose();
                mainFormInstance = null;
            }
        }

        /// <summary>
        /// Setting closing stops CloseNotificationIcon from closing the form a second time; hiding
        /// the icon keeps it from lingering in the tray.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            closing = true;
            notifyIcon.Visible = false;
            shutdownAction();
        }

        /// <summary>
        /// Disables both Exit controls so a second click cannot call the shutdown delegate again;
        /// the form itself stays open.
        /// </summary>
        private void BeginShutdown()
        {
            shutdownButton.Enabled = false;
            exitToolStripMenuItem.Enabled = false;

            shutdownAction();
        }

        private void ExitToolStripMenuItemClick(object sender, EventArgs e)
        {
            BeginShutdown();
        }

        private void ShutdownButtonClick(object sender, EventArgs e)
        {
            BeginShutdown();
        }

        /// <summary>
        /// Runs on the GUI thread and shows at most one tip per call; each enqueue posts one call,
        /// so each tip gets its own call.
        /// </summary>
        private void DisplayNotifications()
        {
            lock (notificationQueue)
            {
                if (notificationQueue.Count > 0)
                {
                    NotifyIconBallonTip notification = notificationQueue.Dequeue();
                    notifyIcon.ShowBalloonTip(notification.Timeout, notification.Title, notification.Description, notification.Icon);
                    currentNotification = notification;
                }
            }
        }

        /// <summary>
        /// Safe to call from any thread: BeginInvoke posts the display call and returns without
        /// waiting.
        /// </summary>
        public void EnqueueNotification(NotifyIconBallonTip ballonTip)
        {
            lock (notificationQueue)
            {
                notificationQueue.Enqueue(ballonTip);

                BeginInvoke(
                    (Action) DisplayNotifications
                    );
            }
        }

        private void LicenseToolStripMenuItemClick(object sender, EventArgs e)
        {
            UserSettings.StartUserProgram("/license");
            BeginShutdown();
        }

        /// <summary>
        /// Opens the clicked tip's Url through the shell; tips without a Url are ignored.
        /// </summary>
        private void notifyIcon_BalloonTipClicked(object sender, EventArgs e)
        {
            if (currentNotification != null && !string.IsNullOrEmpty(currentNotification.Url))
            {
                Process.Start(new ProcessStartInfo(currentNotification.Url) {UseShellExecute = true});
            }
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Owns the notify icon and the context menu, which Dispose releases.
        /// </summary>
        private IContainer components = null;
        private NotifyIcon notifyIcon;
        private ContextMenuStrip iconContextMenuStrip;
        private ToolStripMenuItem exitToolStripMenuItem;
        private Button shutdownButton;
        private Button hideBuutton;
        private Label label1;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The Hide button is both the accept and the cancel button, so Enter and Esc both activate
        /// it.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(MainForm));
            this.notifyIcon = new NotifyIcon(this.components);
            this.iconContextMenuStrip = new ContextMenuStrip(this.components);
            this.exitToolStripMenuItem = new ToolStripMenuItem();
            this.shutdownButton = new Button();
            this.hideBuutton = new Button();
            this.label1 = new Label();
            this.iconContextMenuStrip.SuspendLayout();
            this.SuspendLayout();
            // 
            // notifyIcon
            // 
            this.notifyIcon.BalloonTipIcon = ToolTipIcon.Info;
            this.notifyIcon.BalloonTipText = "PostSharp runs as a pipe server.";
            this.notifyIcon.BalloonTipTitle = "PostSharp";
            this.notifyIcon.ContextMenuStrip = this.iconContextMenuStrip;
            this.notifyIcon.Icon = (System.Drawing.Icon) resources.GetObject("notifyIcon.Icon");
            this.notifyIcon.Text = "PostSharp";
            this.notifyIcon.Visible = true;
            this.notifyIcon.BalloonTipClicked += new EventHandler(this.notifyIcon_BalloonTipClicked);
            // 
            // iconContextMenuStrip
            // 
            this.iconContextMenuStrip.Items.AddRange(new ToolStripItem[] {this.exitToolStripMenuItem});
            this.iconContextMenuStrip.Name = "iconContextMenuStrip";
            this.iconContextMenuStrip.Size = new System.Drawing.Size(153, 48);
            // 
            // exitToolStripMenuItem
            // 
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.exitToolStripMenuItem.Text = "Exit";
            this.exitToolStripMenuItem.Click += new EventHandler(this.ExitToolStripMenuItemClick);
            // 
            // shutdownButton
            // 
            this.shutdownButton.Location = new System.Drawing.Point(321, 60);
            this.shutdownButton.Name = "shutdownButton";
            this.shutdownButton.Size = new System.Drawing.Size(75, 23);
            this.shutdownButton.TabIndex = 1;
            this.shutdownButton.Text = "Exit";
            this.shutdownButton.UseVisualStyleBackColor = true;
            this.shutdownButton.Click += new EventHandler(this.ShutdownButtonClick);
            // 
            // hideBuutton
            // 
            this.hideBuutton.DialogResult = DialogResult.Cancel;
            this.hideBuutton.Location = new System.Drawing.Point(240, 60);
            this.hideBuutton.Name = "hideBuutton";
            this.hideBuutton.Size = new System.Drawing.Size(75, 23);
            this.hideBuutton.TabIndex = 0;
            this.hideBuutton.Text = "Hide";
            this.hideBuutton.UseVisualStyleBackColor = true;
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(12, 9);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(384, 48);
            this.label1.TabIndex = 6;
            this.label1.Text = "To deliver maximal performance, PostSharp is running as a pipe server. It will shut down automatically after a period of inactivity. You can shut down at any time by clicking the 'Exit' button.";
            // 
            // MainForm
            // 
            this.AcceptButton = this.hideBuutton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.hideBuutton;
            this.ClientSize = new System.Drawing.Size(404, 98);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.shutdownButton);
            this.Controls.Add(this.hideBuutton);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Icon = (System.Drawing.Icon) resources.GetObject("$this.Icon");
            this.MaximizeBox = false;
            this.Name = "MainForm";
            this.ShowInTaskbar = false;
            this.Text = "PostSharp 2.1";
            this.WindowState = FormWindowState.Minimized;
            this.iconContextMenuStrip.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
