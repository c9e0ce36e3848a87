/*
 * Builds the part of the error page that points the user at diagnostic logs. It adds an
 * explanatory paragraph to the page's panel and scans the temp directory for .log files whose
 * names mark them as installer or PostSharp logs. It then adds a link for the newest PostSharp
 * log, followed by links for up to five of the newest installer logs. Clicking a link opens that
 * file, and any failure to open it is silently ignored.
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
using PostSharp.Settings.Utilities;
using PostSharp.Settings.Wizard;

namespace PostSharp.Settings.Wizard.Progress
{
    /// <summary>
    /// Interaction logic for ErrorPage.xaml
    /// </summary>
    [NotifyPropertyChanged]
    [ThreadAffine]
    public partial class ErrorPage : WizardPage
    {
        /// <summary>
        /// Bottom-only margin of 10, shared by the paragraph and every link block so they stack
        /// with even vertical spacing.
        /// </summary>
        private static readonly Thickness separatingMargin = new(0, 0, 0, 10);

        private void AddLogFileInformation()
        {
            var errorLogParagraph = new TextBlock(new Run(
                "You can also look in the most recent *VSIXInstaller*.log and PostSharp*.log files in your %TEMP% directory. Information at end of those logs could help you diagnose and fix the error."))
            {
                Margin = separatingMargin,
                TextWrapping = TextWrapping.Wrap
            };

            this.panel.Children.Add(errorLogParagraph);

            var tempDir = Path.GetTempPath();
            var allLogFiles = new List<LogFile>();
            foreach (var fileFullPath in Directory.EnumerateFiles(tempDir))
            {
                var fileName = Path.GetFileName(fileFullPath);
                // The Contains checks are case-sensitive, and "VSIXInstaller" is tested first, so
                // a name like "PostSharp-VSIXInstaller.log" is classed as an installer log.
                if (fileName.EndsWith(".log"))
                {
                    var fileKind = LogFileKind.None;
                    if (fileName.Contains("VSIXInstaller"))
                    {
                        fileKind = LogFileKind.VsixInstaller;
                    }
                    else if (fileName.Contains("PostSharp"))
                    {
                        fileKind = LogFileKind.PostSharp;
                    }

                    if (fileKind != LogFileKind.None)
                    {
                        // The last-write time recorded here drives both the selection of files and
                        // the date shown on each link.
                        allLogFiles.Add(new LogFile(fileFullPath, fileKind, File.GetLastWriteTime(fileFullPath)));
                    }
                }
            }

            // At most one PostSharp log is shown: the one written most recently. The null check
            // below skips the link when none is found.
            var mostRecentPostSharpLogFile = allLogFiles
                .Where(file => file.Kind == LogFileKind.PostSharp)
                .MaxByIfAny(file => file.LastModificationDate);

            // The returned query is deferred and only runs when the loop below enumerates it.
            var installerLogFilesSortedByDate = FindInstallerLogsSortedByDate(allLogFiles);

            if (mostRecentPostSharpLogFile != null)
            {
                this.panel.Children.Add(CreateLogHyperlink(
                    mostRecentPostSharpLogFile.FullPath,
                    mostRecentPostSharpLogFile.LastModificationDate));
            }

            // Installer links come after the PostSharp link, newest first.
            foreach (var logFile in installerLogFilesSortedByDate)
            {
                this.panel.Children.Add(CreateLogHyperlink(logFile.FullPath, logFile.LastModificationDate));
            }
        }

        private static IEnumerable<LogFile> FindInstallerLogsSortedByDate(List<LogFile> logFiles)
        {
            // Take 5 most recent VSIXInstaller log files
            const int maxLogFilesCount = 5;
            // With eight installer logs, for example, the five most recently written are kept in
            // descending date order; with three, all three are returned.
            var installerLogFilesSortedByDate = logFiles
                .Where(file => file.Kind == LogFileKind.VsixInstaller)
                .OrderByDescending(file => file.LastModificationDate)
                .Take(maxLogFilesCount);

            return installerLogFilesSortedByDate;
        }

        private static TextBlock CreateLogHyperlink(string longfilename, DateTime fileCreationDate)
        {
            // The link text shows only the file name and the date in the current culture's general
            // short format ("g"); despite the word "created", the value comes from the caller,
            // which passes the last-write time.
            var hyperlink = new Hyperlink
            {
                Inlines =
                {
                    $"Open {Path.GetFileName(longfilename)} (created {fileCreationDate:g})"
                },
            };
            hyperlink.Click += (_, _) =>
            {
                try
                {
                    // The full path captured by the lambda is passed to Process.Start; any
                    // exception is swallowed, so a failed launch leaves the page as it was.
                    Process.Start(longfilename);
                }
                catch (Exception)
                {
                    // Ignore any errors starting the process.
                }
            };

            var textBlock = new TextBlock(hyperlink)
            {
                TextWrapping = TextWrapping.Wrap,
                Margin = separatingMargin
            };

            return textBlock;
        }

        private enum LogFileKind
        {
            None,
            PostSharp,
            VsixInstaller
        }

        /// <summary>
        /// Immutable snapshot of one candidate log, taken during the directory scan.
        /// </summary>
        private class LogFile
        {
            public string FullPath { get; }
            public LogFileKind Kind { get; }
            public DateTime LastModificationDate { get; }

            public LogFile(string fullPath, LogFileKind kind, DateTime lastModificationDate)
            {
                this.FullPath = fullPath;
                this.Kind = kind;
                this.LastModificationDate = lastModificationDate;
            }
        }
    }
}
