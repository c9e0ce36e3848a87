/*
 * Finds per-usage license upload jobs in the Windows Background Intelligent Transfer Service that
 * have stayed unfinished too long. CheckJobStatus first asks ShouldCheckPerUsageLicense whether a
 * check is due, then walks every job. It cancels each job whose display name has the expected
 * prefix, was created before the cutoff, and is not acknowledged, transferred or cancelled. The
 * first such job also shows a warning through the UI program.
 */
using System;
using System.Globalization;
using PostSharp.Sdk;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.User;
using PostSharp.Sdk.Utilities;
using PostSharp.Settings.Ceip.Bits;

namespace PostSharp.Settings
{
    internal partial class PerUsageLicenseUploadCheck
    {
        private const string uploadCheckKeyName = "UploadCheck";
        private const string uploadCheckDateKeyName = "LastUploadCheckDate";
        private const int maximumDaysOffline = 7;

        public static void CheckJobStatus(DateTime now)
        {
            if (!ShouldCheckPerUsageLicense(now))
                return;

            // The cutoff is midnight of maximumDaysOffline minus one days ago: if now falls on the
            // 10th, tooOld is midnight of the 4th, so only jobs created before the 4th are stale.
            var tooOld = now.Date.AddDays(-maximumDaysOffline + 1);

            IEnumBackgroundCopyJobs jobs;
            new BackgroundCopyManagerClass().EnumJobs(EnumJobFlags.None, out jobs);

            var shown = false;

            uint count;
            jobs.GetCount(out count);
            for (int i = 0; i < count; ++i)
            {
                IBackgroundCopyJob job;
                uint unused = 0;
                // One job is fetched per iteration, and the count from GetCount bounds the loop.
                jobs.Next(1, out job, ref unused);

                string displayName;
                job.GetDisplayName(out displayName);

                if (displayName.StartsWith("PostSharp"))
                {
                    _BG_JOB_TIMES times;
                    job.GetTimes(out times);

                    if (FileTimeToDateTime(times.CreationTime) < tooOld)
                    {
                        BG_JOB_STATE state;
                        job.GetState(out state);
                        if (state != BG_JOB_STATE.BG_JOB_STATE_ACKNOWLEDGED &&
                            state != BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED &&
                            state != BG_JOB_STATE.BG_JOB_STATE_CANCELLED)
                        {
                            // The flag limits the notification to one per call even when several
                            // stale jobs are cancelled.
                            if (!shown)
                            {
                                ShowNotification();
                                shown = true;
                            }

                            job.Cancel();
                        }
                    }
                }
            }
        }

        private static void ShowNotification()
        {
            UserSettings.StartUiProgram(
                string.Format(
                    CultureInfo.InvariantCulture,
                    "/notify-license \"{0}\" {1} {2}",
                    "Per-usage licensing is not being reported as required by the license agreement.",
                    "warning",
                    "https://www.vendor.example/links/embedded-per-usage-license-connectivity"), false);
        }

        private static DateTime FileTimeToDateTime(_FILETIME fileTime)
        {
            // FILETIME splits a 64-bit count of 100-nanosecond intervals into two 32-bit halves;
            // the high half is shifted up and combined with the low half before FromFileTime
            // converts it to local time.
            return DateTime.FromFileTime((long)fileTime.dwHighDateTime << 32 | (long)fileTime.dwLowDateTime);
        }
    }
}
