/*
 * Builds an HTML report of source-line counts from per-project count files kept in a temp folder,
 * and can delete that folder. CreateAndShow lists the *.pscnt files there and shows a warning and
 * stops if there are none. Otherwise CreateReportFile adds up each file's lines into logging and
 * other totals, and the finished report path is passed to Process.Start. The nested writer emits
 * HTML in a fixed order: the header once, one row per count file, then the footer that closes the
 * table and document. Clean removes the whole folder, so a later report covers only builds made
 * after it.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Platform;
using PostSharp.Sdk.User;
using PostSharp.Settings.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;

namespace PostSharp.Settings.Licensing
{
    internal static class PerUsageLicensingCounter
    {
        /// <summary>
        /// Clean and CreateAndShow both use this folder, and count files are read only from its top
        /// level.
        /// </summary>
        private static readonly string locCountsDirectory = Path.Combine(Path.GetTempPath(), "PostSharp", "SlocCounts");

        public static void Clean()
        {
            // Stops the recursive delete below from running on an empty path.
            if (string.IsNullOrEmpty(locCountsDirectory))
            {
                throw new InvalidOperationException();
            }

            if (Directory.Exists(locCountsDirectory))
            {
                // Deletes every count file and any subfolders. A missing folder is skipped, so
                // Clean can be called more than once.
                Directory.Delete(locCountsDirectory, recursive: true);
            }
        }

        public static void CreateAndShow()
        {
            IFileSystemService fileSystemService = SystemServiceLocator.GetService<IFileSystemService>(true);

            // Stays null when the folder does not exist, and the check below treats that the same
            // as an empty list.
            List<string> countFiles = null;

            if (Directory.Exists(locCountsDirectory))
            {
                countFiles = fileSystemService.EnumerateFiles(locCountsDirectory, "*.pscnt", SearchOption.TopDirectoryOnly).ToList();
            }

            if (countFiles == null || countFiles.Count == 0)
            {
                MessageBox.Show(
                    "There have been no projects built using PostSharp. To get your report, rebuild your project(s) and click this link again.",
                    "No projects built",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }
            // The report is fully written and its writer disposed before the path is handed to
            // Process.Start.
            Process.Start(CreateReportFile(countFiles));
        }

        private static string CreateReportFile(IEnumerable<string> countFiles)
        {
            IFileSystemService fileSystemService = SystemServiceLocator.GetService<IFileSystemService>(true);

            DateTime now = UserSettings.GetCurrentDateTime();

            // The name is precise only to the minute, so two reports made in the same minute share
            // a path and the later StreamWriter overwrites the earlier file.
            string reportFilePath = Path.Combine(Path.GetTempPath(), $"PostSharp-LOC-Report-{now:yyyyMMdd-HHmm}.html");
            using (StreamWriter writer = new StreamWriter(reportFilePath))
            {
                PerUsageLicensingReportWriter reportWriter = new PerUsageLicensingReportWriter(writer);

                reportWriter.WriteHeader(now);

                int diagnosticsTotalCount = 0;
                int othersTotalCount = 0;
                foreach (string countFile in countFiles)
                {
                    // The project name is the file name up to the first hyphen. For example,
                    // Alpha-x.pscnt gives Alpha, and any text after the first hyphen is dropped.
                    string projectName = Path.GetFileNameWithoutExtension(countFile).Split('-')[0];
                    // The row's build time is the count file's last write time.
                    DateTime buildTime = fileSystemService.GetLastWriteTime(countFile);
                    using (StreamReader reader = new StreamReader(fileSystemService.OpenRead(countFile)))
                    {
                        int diagnosticsCount = 0;
                        int othersCount = 0;

                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            // Each line must have exactly three colon-separated fields, and only
                            // the second (type) and third (count) are used. For example, x:11:40
                            // adds 40 to the logging count. Any other line shape throws and ends
                            // the report without a result.
                            string[] tokens = line.Split(':');
                            if (tokens.Length != 3)
                            {
                                throw new Exception();
                            }

                            // The count is parsed before the type is checked, so a non-numeric
                            // count throws even on lines whose type is ignored.
                            int count = Int32.Parse(tokens[2]);
                            string changesType = tokens[1];

                            // Type 10 goes to Others and type 11 to Logging. Other types are
                            // parsed but add nothing.
                            switch (changesType)
                            {
                                case "10":
                                    othersCount += count;
                                    break;

                                case "11":
                                    diagnosticsCount += count;
                                    break;
                            }
                        }

                        // One row is written per count file, so a name that appears in several
                        // files shows up as several rows.
                        reportWriter.WriteProject(projectName, diagnosticsCount, othersCount, buildTime);

                        // Running totals are kept for the footer row.
                        diagnosticsTotalCount += diagnosticsCount;
                        othersTotalCount += othersCount;
                    }
                }

                reportWriter.WriteFooter(diagnosticsTotalCount, othersTotalCount);
            }

            return reportFilePath;
        }

        [Synchronized]
        private sealed class PerUsageLicensingReportWriter
        {
            private readonly StreamWriter writer;

            public PerUsageLicensingReportWriter(StreamWriter writer)
            {
                this.writer = writer;
            }

            public void WriteHeader(DateTime reportTime)
            {
                writer.WriteLine(
@"<!DOCTYPE HTML>
<html>
    <head>
        <title>PostSharp Lines Of Code Report</title>
        <style>
body {
    font-family: Helvetica,Arial,sans-serif;
}

h1 {
    font-size: 1.6em;
}

table {
    border-collapse: collapse;
    border-spacing: 0;
    empty-cells: show;
    border: 1px solid black;
}

th, td {
    border: 1px solid black;
    padding: 10px;
    text-align: left;
}

td.right {
    text-align: right;
}
        </style>
    </head>"
                );
                writer.WriteLine("<body>");
                // The G format uses the current culture's short date and long time pattern.
                writer.WriteLine($"<h1>PostSharp Lines Of Code Report - {reportTime:G}</h1>");
                writer.WriteLine("<table>");
                writer.WriteLine("<tr><th>Project</th><th>Logging</th><th>Others</th><th>Total</th><th>Built at</tr>");
            }

            public void WriteProject(string projectName, int diagnosticsSlocCount, int othersSlocCount, DateTime buildTime)
            {
                writer.Write("<tr>");
                writer.Write($"<td>{projectName}</td>");
                // n0 adds group separators and no decimals. For example, 12345 prints as 12,345
                // under an English culture.
                writer.Write($"<td class=\"right\">{diagnosticsSlocCount:n0}</td>");
                writer.Write($"<td class=\"right\">{othersSlocCount:n0}</td>");
                // Total is the sum of the two columns, not a separately read count.
                writer.Write($"<td class=\"right\">{diagnosticsSlocCount + othersSlocCount:n0}</td>");
                writer.Write($"<td>{buildTime:G}</td>");
                writer.WriteLine("</tr>");
            }

            public void WriteFooter(int diagnosticsTotalSlocCount, int othersTotalSlocCount)
            {
                writer.Write("<tr>");
                writer.Write($"<td><strong>TOTAL</strong></td>");
                writer.Write($"<td class=\"right\">{diagnosticsTotalSlocCount:n0}</td>");
                writer.Write($"<td class=\"right\">{othersTotalSlocCount:n0}</td>");
                writer.Write($"<td class=\"right\">{diagnosticsTotalSlocCount + othersTotalSlocCount:n0}</td>");
                // A non-breaking space fills the footer's Built at cell so it is not empty.
                writer.Write($"<td>&nbsp;</td>");
                writer.WriteLine("</tr>");
                writer.WriteLine("</table>");
                // These notes explain which license each column draws from, matching the Logging,
                // Others and Total columns written above.
                writer.WriteLine("<p><small>The <b>Logging</b> column shows the number of source lines of code consumed from a PostSharp Logging Per-Usage License if installed.</small></p>");
                writer.WriteLine("<p><small>The <b>Others</b> column shows the number of source lines of code consumed from a PostSharp Ultimate Per-Usage License if both the PostSharp Ultimate Per-Usage License and the PostSharp Logging Per-Usage License are installed.</small></p>");
                writer.WriteLine("<p><small>The <b>Total</b> column shows the number of source lines of code consumed from a PostSharp Ultimate Per-Usage License if the PostSharp Logging Per-Usage License is not installed.</small></p>");
                writer.WriteLine("</body>");
                writer.WriteLine("</html>");
            }
        }
    }
}
