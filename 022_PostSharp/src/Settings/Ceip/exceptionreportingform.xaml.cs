/*
 * Decides whether an error or performance-problem report should be sent, and asks the user in a
 * modal window only when neither the global setting nor the per-kind setting has already decided.
 * Display reads UserSettings, shows the window if both say Ask, and turns the radio choice into a
 * return value. If the user picks Yes or No, that choice is saved so later calls of the same kind
 * skip the window.
 */
using System;
using System.Diagnostics;
using System.Windows;
using PostSharp.Patterns.Threading;
using PostSharp.Sdk.User;

namespace PostSharp.Settings.Ceip
{
    [ThreadAffine]
    public partial class ExceptionReportingForm : Window
    {
        /// <summary>
        /// Path opened by OnViewErrorReportClicked so the user can inspect the report before
        /// choosing.
        /// </summary>
        private readonly string reportFile;
        /// <summary>
        /// Gates OnRadioChanged, so the button label only follows the radio buttons while this flag
        /// is true.
        /// </summary>
        private readonly bool loaded;

        private void OnLoaded( object sender, RoutedEventArgs e )
        {
            this.Visibility = Visibility.Visible;
            this.Focus();
        }

        /// <summary>
        /// DialogResult is set before Close so that Display, after ShowDialog returns, can tell
        /// cancel from confirm.
        /// </summary>
        private void OnCancelClicked( object sender, RoutedEventArgs e )
        {
            this.DialogResult = false;
            this.Close();
        }

        private void OnReportClicked( object sender, RoutedEventArgs e )
        {
            this.DialogResult = true;
            this.Close();
        }

        /// <summary>
        /// With rbNo checked the button only records a decline, so it reads "OK" rather than
        /// "Report".
        /// </summary>
        private void OnRadioChanged( object sender, RoutedEventArgs e )
        {
            if ( this.loaded )
            {
                if ( this.rbNo.IsChecked == true )
                {
                    this.reportButton.Content = "OK";
                }
                else
                {
                    this.reportButton.Content = "Report";
                }
            }
        }

        private void OnViewErrorReportClicked( object sender, RoutedEventArgs e )
        {
            // UseShellExecute makes the shell open the report file with the application associated
            // with its type.
            Process.Start( new ProcessStartInfo( this.reportFile ) { UseShellExecute = true } );
        }

        public static bool Display( string reportFile, string exceptionReportingKind )
        {
            bool performanceProblem;
            // A null, empty or unparsable kind counts as an exception report, so only a kind that
            // parses to PerformanceProblem selects the performance setting.
            if ( !string.IsNullOrEmpty( exceptionReportingKind ) &&
                 Enum.TryParse<ExceptionReportingKind>( exceptionReportingKind, out var kind ) )
            {
                performanceProblem = kind == ExceptionReportingKind.PerformanceProblem;
            }
            else
            {
                performanceProblem = false;
            }

            // The global setting wins: No or Yes decides at once, and only Ask falls through to
            // the per-kind setting.
            switch ( UserSettings.ErrorReportingAction )
            {
                case ReportingAction.No:
                    return false;

                case ReportingAction.Yes:
                    return true;

                case ReportingAction.Ask:
                    switch ( performanceProblem ? UserSettings.NewPerformanceProblemReportingAction : UserSettings.NewExceptionReportingAction )
                    {
                        case ReportingAction.No:
                            return false;

                        case ReportingAction.Yes:
                            return true;

                        case ReportingAction.Ask:
                            bool doReport;
                            bool keepSettings;
                            var form = new ExceptionReportingForm(reportFile, performanceProblem);
                            form.ShowDialog();
                            // A false or null DialogResult, including closing the window without a
                            // button, returns false and leaves all settings unchanged.
                            if ( form.DialogResult == true )
                            {
                                // rbAsk reports this once but keeps the setting at Ask, so the
                                // window appears again next time.
                                if ( form.rbAsk.IsChecked == true )
                                {
                                    doReport = true;
                                    keepSettings = false;
                                }
                                else if ( form.rbYes.IsChecked == true )
                                {
                                    doReport = true;
                                    keepSettings = true;
                                }
                                else  if ( form.rbNo.IsChecked == true )
                                {
                                    doReport = false;
                                    keepSettings = true;
                                }
                                else
                                {
                                    throw new Exception( "At least one radio button must be checked. This cannot happen." );
                                }
                            }
                            else
                            {
                                return false;
                            }

                            // For example, choosing rbYes for a performance problem stores Yes, so
                            // the next performance-problem call returns true at the inner switch.
                            if ( keepSettings )
                            {
                                if ( performanceProblem )
                                {
                                    UserSettings.NewPerformanceProblemReportingAction = doReport ? ReportingAction.Yes : ReportingAction.No;
                                }
                                else
                                {
                                    UserSettings.NewExceptionReportingAction = doReport ? ReportingAction.Yes : ReportingAction.No;
                                }
                            }
                            return doReport;

                        default:
                            throw new Exception( "Unreachable." );
                    }

                default:
                    throw new Exception( "Unreacheable." );
            }

        }
    }
}
