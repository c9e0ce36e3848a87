/*
 * Code-behind for the wizard page where the user chooses how packages are installed, working on an
 * InstallPackageOptionsViewModel. The browse button opens the Visual Studio folder dialog and
 * stores the chosen folder in the view model. Any failure during browsing is only written to the
 * trace. Going to the next page first copies the repository text box into the view model and
 * proceeds only if validation passes. The property-change handler keeps the Next button's enabled
 * state equal to the view model's validity.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.Settings.Wizard;
using PostSharp.Sdk;
using PostSharp.VisualStudio.View.Dialogs.Packages;

namespace PostSharp.VisualStudio.View.Dialogs.Packages
{
    /// <summary>
    ///     Interaction logic for SelectPackageInstallationMethodPage.xaml
    /// </summary>
    [NotifyPropertyChanged]
    [ThreadAffine]
    public partial class SelectPackageInstallationMethodPage : WizardPage
    {
        [Reference] private readonly InstallPackageOptionsViewModel optionsViewModel;

        private void PickFileClicked(object sender, RoutedEventArgs e)
        {
            try
            {
                // Starts at zero so the finally block frees the buffer only if it was actually
                // allocated.
                IntPtr pathNamePointer = IntPtr.Zero;

                try
                {
                    var shell = ServiceProvider.GlobalProvider.GetService(typeof(SVsUIShell)) as IVsUIShell;

                    if (shell == null)
                    {
                        TraceUtility.TraceWarning("GlobalProvider.GetServices(typeof(SvsUIShell)) returned null or instance of class that cannot be casted to IVsUIShell");
                        // Caught by the outer handler, which only traces it.
                        throw new UserException("Cannot open browse dialog");
                    }
                    else
                    {
                        IntPtr ownerIntPtr;
                        int win32Code = shell.GetDialogOwnerHwnd(out ownerIntPtr);
                        ExceptionHandler.ThrowOnFailure(win32Code, "Cannot get owner window handle");

                        var browkeInfoArray = new VSBROWSEINFOW[1];
                        browkeInfoArray[0].lStructSize = (uint)Marshal.SizeOf(browkeInfoArray[0]);
                        browkeInfoArray[0].hwndOwner = ownerIntPtr;
                        // 260 characters, the usual Windows MAX_PATH limit.
                        browkeInfoArray[0].nMaxDirName = 260;
                        browkeInfoArray[0].pwzDlgTitle = this.optionsViewModel.LocateFolderTitle;
                        // The dialog opens at the current repository path, or at the solution path
                        // when that is empty.
                        browkeInfoArray[0].pwzInitialDir = !string.IsNullOrEmpty(this.optionsViewModel.RepositoryPath)
                                                               ? this.optionsViewModel.RepositoryPath
                                                               : this.optionsViewModel.SolutionPath;
                        // The size is in bytes: 260 UTF-16 characters at two bytes each gives 520
                        // bytes, and the dialog writes the chosen path into this buffer.
                        pathNamePointer = Marshal.AllocCoTaskMem((int)browkeInfoArray[0].nMaxDirName * 2);
                        browkeInfoArray[0].pwzDirName = pathNamePointer;
                        // Restricts the selection to file-system directories.
                        browkeInfoArray[0].dwFlags = (uint)__VSBROWSEINFOFLAGS.BIF_RETURN_ONLY_FS_DIRS;

                        win32Code = shell.GetDirectoryViaBrowseDlg(browkeInfoArray);

                        // Cancelling returns OLE_E_PROMPTSAVECANCELLED and leaves the selected
                        // path unchanged; any other non-success code is thrown.
                        if (win32Code != VSConstants.OLE_E_PROMPTSAVECANCELLED)
                        {
                            if (win32Code == VSConstants.S_OK)
                            {
                                // Reads the null-terminated string that the dialog wrote into the
                                // buffer.
                                this.optionsViewModel.SelectedPath = Marshal.PtrToStringAuto(pathNamePointer);
                            }
                            else
                            {
                                ErrorHandler.ThrowOnFailure(win32Code);
                            }
                        }
                    }
                }
                finally
                {
                    if (pathNamePointer != IntPtr.Zero)
                    {
                        // Memory from AllocCoTaskMem must be released with FreeCoTaskMem, whether
                        // the dialog succeeded, was cancelled or threw.
                        Marshal.FreeCoTaskMem(pathNamePointer);
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure above ends here, so the page stays open and the user sees no error
                // dialog.
                TraceUtility.TraceWarning("Unhandled exception in {0}, reporting to user: {1}", nameof(this.PickFileClicked), ex.ToString());
            }
        }

        public override void OnNext()
        {
            // This is needed to update or ViewModel before validation
            this.repositoryPathTextBox.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)?.UpdateSource();

            // A failed validation keeps the wizard on this page.
            if (this.optionsViewModel.Validate())
            {
                base.OnNext();
            }
        }

        private void OnOptionsViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Runs on any property change, so the Next button always matches IsValid.
            this.NextButtonEnabled = this.optionsViewModel.IsValid;
        }
    }
}
