/*
 * Handles the three choices on a wizard page. Install passes the page's Controller to the shared
 * install process, which decides where the wizard goes next. Never ask clears the ask flag in the
 * user settings, and ask later stores the current time as the last question; both then move to the
 * next page.
 */
using System;
using System.Windows;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard;
using PostSharp.Sdk.User;

namespace PostSharp.Settings
{
  /// <summary>
  /// Wizard page offering to install the Visual Studio tools.
  /// </summary>
  [ThreadAffine]
  [NotifyPropertyChanged]
  internal partial class InstallToolsActionPage : WizardPage
  {
    [Reference]
    private readonly InstallToolsProcess process;

    private async void Install_OnClick(object sender, RoutedEventArgs e)
    {
      await this.process.BranchToInstallVsxAsync(this.Controller);
    }

    private void NeverAsk_OnClick(object sender, RoutedEventArgs e)
    {
      UserSettings.InstallVsxAskQuestion = false;
      // The returned task is not awaited, so this handler returns before the page change finishes.
      this.Controller.GoToNextPageAsync();
    }

    private void AskLater_OnClick(object sender, RoutedEventArgs e)
    {
      UserSettings.InstallVsxLastQuestion = UserSettings.GetCurrentDateTime();
      this.Controller.GoToNextPageAsync();
    }
  }
}
