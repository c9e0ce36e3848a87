/*
 * Handles the wizard's button and label clicks by forwarding them to the sequence, and implements
 * the IWizardController callbacks the sequence uses to close the window or refresh labels.
 * Exceptions from click handlers go to HandleExceptionAsync, which either has them rethrown or
 * branches the sequence to an error page. Labels are rebuilt from the sequence, then
 * SetActiveLabel marks each as reachable, active or after the final page. Back navigation pops the
 * history and suppresses recording while the sequence moves.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;

namespace PostSharp.Settings.Wizard
{
    /// <summary>
    /// Interaction logic for Wizard.xaml
    /// </summary>
    public partial class Wizard : UserControl, IWizardController
    {
        private async void nextButton_Click( object sender, RoutedEventArgs e )
        {
            try
            {
                await this.sequence.OnNextAsync();
            }
            catch ( Exception ex )
            {
                // Rethrows only when HandleExceptionAsync declines the exception.
                if ( !await this.HandleExceptionAsync( ex ) )
                    throw;
            }
        }

        private async Task<bool> HandleExceptionAsync( Exception e )
        {
            // Exceptions the packager wants reported return false so the caller rethrows them; any
            // other is shown on an ErrorPage branch and counts as handled.
            if ( Sdk.User.ExceptionPackager.ShouldReportException( e ) )
            {
                return false;
            }

            await this.sequence.BranchAsync( new Settings.Wizard.Progress.ErrorPage( this.sequence, e ) );

            return true;
        }

        /// <summary>
        /// Branching through this controller is rejected; HandleExceptionAsync branches through the
        /// sequence instead.
        /// </summary>
        Task IWizardController.BranchAsync( params IWizardPart[] partObject )
        {
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Moving past the last page closes the window with success.
        /// </summary>
        public Task GoToNextPageAsync()
        {
            return this.CloseAsync( true );
        }

        public Task EndSequenceAsync()
        {
            return this.GoToNextPageAsync();
        }

        public Task CloseAsync( bool success )
        {
            this.DialogResult = success;
            Window.GetWindow( this ).Close();
            return Task.CompletedTask;
        }

        async Task IWizardController.OnLabelsChangedAsync()
        {
            await this.PopulateLabelsAsync();
        }

        private async void cancelButton_Click( object sender, RoutedEventArgs e )
        {
            try
            {
                await this.sequence.OnCancelAsync();
            }
            catch ( Exception ex )
            {
                if ( !await this.HandleExceptionAsync( ex ) )
                    throw;
            }
        }

        private async void completeButton_Click( object sender, RoutedEventArgs e )
        {
            try
            {
                // Complete calls the same OnNextAsync as Next; only the visible button differs on
                // the final page.
                await this.sequence.OnNextAsync();
            }
            catch ( Exception ex )
            {
                if ( !await this.HandleExceptionAsync( ex ) )
                    throw;
            }
        }

        private async void backButton_Click( object sender, RoutedEventArgs e )
        {
            try
            {
                // Back needs an entry beneath the current page to return to.
                if ( this.history.Count > 1 )
                {
                    // After the pop, the target is already the top entry, so notifications raised
                    // while moving must not push bookmarks.
                    this.bookmarkingDisabled = true;
                    // Pops the current page, then peeks the previous one without removing it,
                    // since it becomes the current page again.
                    this.history.Pop();
                    await this.sequence.GoToBookmarkAsync( this.history.Peek() );
                    this.bookmarkingDisabled = false;
                }
            }
            catch ( Exception ex )
            {
                if ( !await this.HandleExceptionAsync( ex ) )
                    throw;
            }
        }

        private async Task PopulateLabelsAsync()
        {
            List<IWizardLabel> source = new List<IWizardLabel>();

            // The view models are rebuilt from scratch each time, discarding earlier flags.
            await this.sequence.PopulateLabelsAsync( source );

            this.labels.Clear();

            foreach ( IWizardLabel label in source )
            {
                LabelViewModel model = new LabelViewModel( label );
                this.labels.Add( model );
            }

            this.SetActiveLabel();
        }

        private void SetActiveLabel()
        {
            // Turns true after the current label is passed while the sequence is final, flagging
            // the labels that follow.
            bool isAfterFinal = false;
            LabelViewModel lastVisibleLabel = null;

            foreach ( LabelViewModel label in this.labels )
            {
                // A negative result means the label is an earlier step, reachable only when Back
                // is enabled.
                int compareBookmarks = label.Label.Bookmark.CompareTo( this.sequence.CurrentBookmark );
                label.IsReacheable = compareBookmarks < 0 && this.sequence.BackButtonEnabled;

                label.IsAfterFinal = isAfterFinal;

                if ( label.IsVisible )
                    lastVisibleLabel = label;

                label.IsActive = false;

                // For the current label, a hidden one passes the highlight to the nearest
                // preceding visible label. Example: bookmarks 1, 2, 3 with current 2 on a final
                // page give 1 reachable, 2 active and only 3 IsAfterFinal, because IsAfterFinal is
                // assigned before the flag changes.
                if ( compareBookmarks == 0 )
                {
                    if ( label.IsVisible )
                    {
                        label.IsActive = true;
                    }
                    else
                    {
                        if ( lastVisibleLabel != null )
                            lastVisibleLabel.IsActive = true;
                    }

                    if ( this.sequence.IsFinal )
                        isAfterFinal = true;
                }
            }
        }

        private async void label_Click( object sender, RoutedEventArgs e )
        {
            try
            {
                // The clicked label is taken from the hyperlink's DataContext.
                var label = ( (LabelViewModel) ( (Hyperlink) e.OriginalSource ).DataContext );

                // Disabled labels and the label of the current page do nothing.
                if ( label.IsEnabled && label.Label.Bookmark != this.sequence.CurrentBookmark )
                {
                    await this.sequence.GoToBookmarkAsync( ( (LabelViewModel) ( (Hyperlink) e.OriginalSource ).DataContext ).Label.Bookmark );
                }
            }
            catch ( Exception ex )
            {
                if ( !await this.HandleExceptionAsync( ex ) )
                    throw;
            }
        }
    }
}
