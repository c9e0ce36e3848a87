using System;
using System.Windows;
using System.Windows.Controls;
using PostSharp.HQ.Wizard;
using PostSharp.Sdk.User;
using PostSharp.Settings.Controls;

namespace PostSharp.HQ.CompiledImages
{
    /// <summary>
    /// The page of the compiled-images installer that asks whether to install them. No part holds it for this line's
    /// synchronous wizard (034's and 095's are the settings wizard's, and their markup holds no text): written from its
    /// caller (<see cref="InstallCompiledImagesProcess"/>) with 095's handlers and 034's three command buttons.
    /// </summary>
    internal sealed class CompiledImagesActionPage : WizardPage
    {
        private readonly InstallCompiledImagesProcess process;

        public CompiledImagesActionPage( IWizardController controller, InstallCompiledImagesProcess process, bool disableBackButton )
            : base( controller )
        {
            this.process = process;
            this.Label = "Compiled Images";
            this.Caption = "Install compiled images for PostSharp";
            this.BackButtonEnabled = !disableBackButton;
            this.NextButtonEnabled = false;

            StackPanel panel = new StackPanel();
            panel.Children.Add( CreateButton( "Install the compiled images now", this.Install_OnClick ) );
            panel.Children.Add( CreateButton( "Never ask again", this.NeverAsk_OnClick ) );
            panel.Children.Add( CreateButton( "Ask me later", this.AskLater_OnClick ) );
            this.Content = panel;
        }

        private static CommandButton CreateButton( string title, RoutedEventHandler onClick )
        {
            CommandButton button = new CommandButton { Title = title };
            button.Click += onClick;
            return button;
        }

        private void Install_OnClick( object sender, RoutedEventArgs e )
        {
            this.process.MarkForExecute( this.Controller );

            UserSettings.LastInstallCompiledImagesQuestionTime = DateTime.MinValue;
        }

        private void AskLater_OnClick( object sender, RoutedEventArgs e )
        {
            this.Controller.GoToNextPage();

            UserSettings.LastInstallCompiledImagesQuestionTime = UserSettings.GetCurrentDateTime();
        }

        private void NeverAsk_OnClick( object sender, RoutedEventArgs e )
        {
            UserSettings.AskInstallCompiledImages = false;

            this.Controller.GoToNextPage();
        }
    }
}
