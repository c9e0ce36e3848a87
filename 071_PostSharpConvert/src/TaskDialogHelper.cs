/*
 * Shows a modal task dialog with the given caption, body, optional instruction, buttons and icon,
 * owned by a WPF window, and returns the button the user chose.
 */
using Microsoft.WindowsAPICodePack.Dialogs;

using System;
using System.Windows;
using System.Windows.Interop;

namespace PostSharp.Convert
{
    class TaskDialogHelper
    {
        public static TaskDialogResult Show( Window parent, string title, string text, string instructionText = null, TaskDialogStandardButtons buttons = TaskDialogStandardButtons.Ok, TaskDialogStandardIcon icon = TaskDialogStandardIcon.None )
        {
            // WindowInteropHelper supplies the Win32 handle of the WPF parent, so the dialog is
            // owned by that window.
            TaskDialog dialog = new TaskDialog
            {
                Caption = title,
                Text = text,
                InstructionText = instructionText,
                StandardButtons = buttons,
                Icon = icon,
                OwnerWindowHandle = new WindowInteropHelper( parent ).Handle
            };

            return dialog.Show();
        }
    }
}
