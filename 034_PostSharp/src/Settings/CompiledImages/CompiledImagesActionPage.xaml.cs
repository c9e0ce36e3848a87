/*
 * Wizard page offering compiled-image installation: Install marks the injected process for
 * execution via the controller and resets the last-question time, Ask Later advances and records
 * the current time, and Never Ask disables the prompt setting before advancing.
 */
using System;
using System.Windows;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Controls;
using PostSharp.Settings.Wizard;
using PostSharp.Sdk.User;

namespace PostSharp.Settings.CompiledImages;

[ThreadAffine]
internal partial class CompiledImagesActionPage : WizardPage
{
    [Reference]
    private readonly InstallCompiledImagesProcess process;

    public CompiledImagesActionPage(InstallCompiledImagesProcess process)
    {
        this.InitializeComponent();
        this.process = process;
    }

    private void Install_OnClick(object sender, RoutedEventArgs routedEventArgs)
    {
        // Queues the process with the wizard controller; this handler itself never calls
        // GoToNextPageAsync.
        this.process.MarkForExecute(this.Controller);

        // Reset so that always trigger the process. To prevent endless loop we should avoid changing this value during install/uninstall process.
        PostSharp.Sdk.User.UserSettings.LastInstallCompiledImagesQuestionTime = DateTime.MinValue;
    }

    private void AskLater_OnClick(object sender, RoutedEventArgs routedEventArgs)
    {
        this.Controller.GoToNextPageAsync();
        // Stores when the user postponed, unlike the install path, which resets it to
        // DateTime.MinValue.
        PostSharp.Sdk.User.UserSettings.LastInstallCompiledImagesQuestionTime = PostSharp.Sdk.User.UserSettings.GetCurrentDateTime();
    }

    private void NeverAsk_OnClick(object sender, RoutedEventArgs e)
    {
        // Turns the prompt off; the last-question time is left unchanged.
        PostSharp.Sdk.User.UserSettings.AskInstallCompiledImages = false;
        this.Controller.GoToNextPageAsync();
    }
}
