// Stands in for the Windows API Code Pack's dialogs (Microsoft.WindowsAPICodePack.Dialogs; the package is not served):
// the task dialog and the common open-file dialog, shown with the plain WinForms message box and file dialogs. A
// task dialog with a progress bar is a wait: Show blocks until Close is called.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using Forms = System.Windows.Forms;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum TaskDialogResult
    {
        None,
        Ok,
        Yes,
        No,
        Cancel,
        Retry,
        Close,
        CustomButtonClicked
    }

    [Flags]
    public enum TaskDialogStandardButtons
    {
        None = 0,
        Ok = 1,
        Yes = 2,
        No = 4,
        Cancel = 8,
        Retry = 16,
        Close = 32
    }

    public enum TaskDialogStandardIcon
    {
        None,
        Warning,
        Error,
        Information,
        Shield
    }

    public enum TaskDialogProgressBarState
    {
        None,
        Normal,
        Error,
        Paused,
        Marquee
    }

    public class TaskDialogProgressBar
    {
        public int Minimum { get; set; }

        public int Maximum { get; set; } = 100;

        public int Value { get; set; }

        public TaskDialogProgressBarState State { get; set; }
    }

    public class TaskDialogClosingEventArgs : CancelEventArgs
    {
        public TaskDialogResult TaskDialogResult { get; set; }
    }

    public class TaskDialog : IDisposable
    {
        private readonly ManualResetEvent closed = new ManualResetEvent( false );
        private TaskDialogResult result = TaskDialogResult.Close;

        public string Caption { get; set; }

        public string Text { get; set; }

        public string InstructionText { get; set; }

        public bool Cancelable { get; set; }

        public TaskDialogStandardButtons StandardButtons { get; set; }

        public TaskDialogStandardIcon Icon { get; set; }

        public IntPtr OwnerWindowHandle { get; set; }

        public TaskDialogProgressBar ProgressBar { get; set; }

        public event EventHandler<TaskDialogClosingEventArgs> Closing;

        public TaskDialogResult Show()
        {
            // With a progress bar nothing is shown. The call blocks until Close sets the event,
            // and it returns Close unless an earlier Show set another result. The Code Pack
            // instead shows the dialog with its bar.
            if ( this.ProgressBar != null )
            {
                this.closed.WaitOne();
                return this.result;
            }

            string text = string.IsNullOrEmpty( this.InstructionText ) ? this.Text : this.InstructionText + Environment.NewLine + Environment.NewLine + this.Text;
            // Only OK, Yes, No and Cancel reach the message box. The Retry and Close buttons and
            // the Shield icon are dropped, though the Code Pack's task dialog shows them.
            Forms.DialogResult answer = Forms.MessageBox.Show( text, this.Caption, GetButtons( this.StandardButtons ), GetIcon( this.Icon ) );
            this.result = GetResult( answer );
            // Closing is raised only after the message box has closed, so setting Cancel keeps
            // nothing open, unlike the Code Pack, where it keeps the dialog open.
            this.Closing?.Invoke( this, new TaskDialogClosingEventArgs { TaskDialogResult = this.result } );
            return this.result;
        }

        public void Close()
        {
            this.Closing?.Invoke( this, new TaskDialogClosingEventArgs { TaskDialogResult = TaskDialogResult.Close } );
            this.closed.Set();
        }

        public void Dispose() => this.closed.Dispose();

        private static Forms.MessageBoxButtons GetButtons( TaskDialogStandardButtons buttons )
        {
            if ( (buttons & TaskDialogStandardButtons.Yes) != 0 )
            {
                return (buttons & TaskDialogStandardButtons.Cancel) != 0 ? Forms.MessageBoxButtons.YesNoCancel : Forms.MessageBoxButtons.YesNo;
            }

            return (buttons & TaskDialogStandardButtons.Cancel) != 0 ? Forms.MessageBoxButtons.OKCancel : Forms.MessageBoxButtons.OK;
        }

        private static Forms.MessageBoxIcon GetIcon( TaskDialogStandardIcon icon )
        {
            switch ( icon )
            {
                case TaskDialogStandardIcon.Warning:
                    return Forms.MessageBoxIcon.Warning;
                case TaskDialogStandardIcon.Error:
                    return Forms.MessageBoxIcon.Error;
                case TaskDialogStandardIcon.Information:
                    return Forms.MessageBoxIcon.Information;
                default:
                    return Forms.MessageBoxIcon.None;
            }
        }

        private static TaskDialogResult GetResult( Forms.DialogResult answer )
        {
            switch ( answer )
            {
                case Forms.DialogResult.OK:
                    return TaskDialogResult.Ok;
                case Forms.DialogResult.Yes:
                    return TaskDialogResult.Yes;
                case Forms.DialogResult.No:
                    return TaskDialogResult.No;
                case Forms.DialogResult.Cancel:
                    return TaskDialogResult.Cancel;
                default:
                    return TaskDialogResult.Close;
            }
        }
    }

    public enum CommonFileDialogResult
    {
        None,
        Ok,
        Cancel
    }

    public class CommonFileDialogFilter
    {
        public CommonFileDialogFilter( string displayName, string extensionList )
        {
            this.DisplayName = displayName;
            this.ExtensionList = extensionList;
        }

        public string DisplayName { get; }

        public string ExtensionList { get; }
    }

    public class CommonOpenFileDialog : IDisposable
    {
        public string Title { get; set; }

        public bool EnsureFileExists { get; set; }

        public bool EnsurePathExists { get; set; }

        public bool IsFolderPicker { get; set; }

        public string DefaultFileName { get; set; }

        public List<CommonFileDialogFilter> Filters { get; } = new List<CommonFileDialogFilter>();

        public string FileName { get; private set; }

        /// <summary>
        /// The owner window is ignored. A folder pick uses the WinForms folder browser, which takes
        /// only the title, not the default name or the existence checks.
        /// </summary>
        public CommonFileDialogResult ShowDialog( Window owner )
        {
            if ( this.IsFolderPicker )
            {
                using ( var dialog = new Forms.FolderBrowserDialog { Description = this.Title } )
                {
                    if ( dialog.ShowDialog() != Forms.DialogResult.OK )
                    {
                        return CommonFileDialogResult.Cancel;
                    }

                    this.FileName = dialog.SelectedPath;
                    return CommonFileDialogResult.Ok;
                }
            }

            using ( var dialog = new Forms.OpenFileDialog { Title = this.Title, FileName = this.DefaultFileName, CheckFileExists = this.EnsureFileExists, CheckPathExists = this.EnsurePathExists } )
            {
                dialog.Filter = string.Join( "|", this.Filters.ConvertAll( f => f.DisplayName + "|" + f.ExtensionList ) );
                if ( dialog.ShowDialog() != Forms.DialogResult.OK )
                {
                    return CommonFileDialogResult.Cancel;
                }

                this.FileName = dialog.FileName;
                return CommonFileDialogResult.Ok;
            }
        }

        public void Dispose()
        {
        }
    }
}
