/*
 * Error page of the wizard that adds diagnostic help to its panel: a note pointing to log files in
 * the temporary directory, then clickable links to those logs. AddLogFileInformation scans the
 * temp folder and sorts .log files into a small private record type. It then appends one wrapped
 * hyperlink block for the newest PostSharp log and one for each of up to five newest VSIX
 * installer logs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Vsx;

namespace PostSharp.Settings.Wizard.Progress
{
    /// <summary>
    /// Interaction logic for ErrorPage.xaml.
    /// </summary>
    [NotifyPropertyChanged]
    [ThreadAffine]
    public partial class ErrorPage : WizardPage
    {
        /// <summary>
        /// Bottom-only margin of 10 that spaces the note and each link block.
        /// </summary>
        private static readonly Thickness separatingMargin = new Thickness(0, 0, 0, 10);

        private StackPanel panel;

        private void AddLogFileInformation()
        {
            var otherMessage = new TextBlock(
                new Run { Text = "You can also look in the most recent *VSIXInstaller*.log and PostSharp*.log files in your %TEMP% directory. Information at end of those logs could help you diagnose and fix the error." })
            {
                Margin = separatingMargin,
                TextWrapping = TextWrapping.Wrap
            };
            this.panel.Children.Add(otherMessage);

            var path = Path.GetTempPath();

            var logFiles = new List<LogFile>();
            // Only the top level of the temp directory is listed. Each name ending in .log is
            // classified by substring, and files matching neither keyword are dropped.
            foreach (var filename in Directory.EnumerateFiles(path))
            {
                var file = Path.GetFileName(filename);
                if (file.EndsWith(".log"))
                {
                    var kind = LogFileKind.None;
                    // A name containing both keywords counts as an installer log, because that
                    // test runs first.
                    if (file.Contains("VSIXInstaller"))
                        kind = LogFileKind.VsixInstaller;
                    else if (file.Contains("PostSharp"))
                        kind = LogFileKind.PostSharp;

                    if (kind != LogFileKind.None)
                        logFiles.Add(new LogFile(filename, kind, File.GetLastWriteTime(filename)));
                }
            }

            // The newest PostSharp log is added before the installer logs, and the null check
            // below covers the case where no such log was found.
            var possibleCorrespondingLogFile = logFiles.Where(file => file.Kind == LogFileKind.PostSharp).MaxByIfAny(file => file.LastModificationDate);
            var installerLogs = FindInstallerLogsSortedByDate(logFiles);

            if (possibleCorrespondingLogFile != null)
                this.panel.Children.Add(CreateLogHyperlink(possibleCorrespondingLogFile.FullPath, possibleCorrespondingLogFile.LastModificationDate));

            foreach (var log in installerLogs)
                this.panel.Children.Add(CreateLogHyperlink(log.FullPath, log.LastModificationDate));
        }

        /// <summary>
        /// Find the 5 most recent VSIX installer logs.
        /// </summary>
        private static IEnumerable<LogFile> FindInstallerLogsSortedByDate(List<LogFile> logFiles)
        {
            // Example: with seven installer logs, the five with the latest write times are kept,
            // newest first.
            return logFiles.Where(file => file.Kind == LogFileKind.VsixInstaller)
                .OrderByDescending(file => file.LastModificationDate).Take(5);
        }

        /// <summary>
        /// The date shown is whatever the caller passes, here the file's last write time, formatted
        /// with the short general pattern.
        /// </summary>
        private static TextBlock CreateLogHyperlink(string longfilename, DateTime fileCreationDate)
        {
            var hyperlink = new Hyperlink
            {
                Inlines = { $"Open {Path.GetFileName(longfilename)} (created {fileCreationDate:g})" }
            };

            // Clicking hands the full path to Process.Start, so the file is opened through the
            // shell rather than read by this page.
            hyperlink.Click += (sender, args) => { Process.Start(longfilename); };
            return new TextBlock(hyperlink) {TextWrapping = TextWrapping.Wrap, Margin = separatingMargin};
        }

        private class LogFile
        {
            public string FullPath { get; }
            public LogFileKind Kind { get; }
            public DateTime LastModificationDate { get; }

            public LogFile(string fullPath, LogFileKind kind, DateTime lastModificationDate)
            {
                FullPath = fullPath;
                Kind = kind;
                LastModificationDate = lastModificationDate;
            }
        }

        private enum LogFileKind
        {
            None,
            PostSharp,
            VsixInstaller,
        }
    }
}
