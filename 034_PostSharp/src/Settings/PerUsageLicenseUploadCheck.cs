using System;
using PostSharp.Settings.Ceip.Bits;
using PostSharp.Sdk.User;
using System.Globalization;

namespace PostSharp.Settings
{
	// We read the last date when the check of the jobs has been performed.
	// - if the there is an attempt to upload jobs, or the last attempt date is more than 7 days old, we check how the jobs are doing.
	//   If jobs are too old, we cancel them and notify the user.
	partial class PerUsageLicenseUploadCheck
	{
		const string uploadCheckKeyName = "UploadCheck"; // Name of the key that tracks whether an upload attempt has been done. The timestamp of the attempt is written separately.
		const string uploadCheckDateKeyName = "LastUploadCheckDate"; // Name of the key holding the date of the last attempt of an upload.
		const int maximumDaysOffline = 7; // How many days is the UploadCheck valid.

		public static void CheckJobStatus(DateTime now)
		{
			if ( ! ShouldCheckPerUsageLicense(now))
			{
				return;
			}

			var today = now.Date;
			DateTime oldestJobDate = today.AddDays(-maximumDaysOffline + 1);     // Date when the jobs becomes actually older than the allowed number of days.

			IBackgroundCopyManager copyMgr = new BackgroundCopyManagerClass();
			IEnumBackgroundCopyJobs bits;
			copyMgr.EnumJobs(EnumJobFlags.None, out bits);
			var notificationNeeded = false;
			uint count;
			bits.GetCount(out count);
			for (var i = 0; i < count; i++)
			{
				IEnumBackgroundCopyJobs bitsCopy = bits;
				int celt = 1;
				IBackgroundCopyJob job;
				string jobName;
				_BG_JOB_TIMES jobTimes;
				BG_JOB_STATE jobState;
				uint celtFetched = 0;
				bitsCopy.Next((uint)celt, out job, ref celtFetched);
				job.GetDisplayName(out jobName);

				// We check and cancel only PostSharp jobs, to be sure we do not mess with other job's uploads.
				if (jobName.StartsWith("PostSharp"))
				{
					job.GetTimes(out jobTimes);
					var creationTime = FileTimeToDateTime(jobTimes.CreationTime);
					if (creationTime < oldestJobDate)
					{
						job.GetState(out jobState);
						// Cancel if in a state that has a chance to complete or fail. Cancelling any complete or cancelled jobs would return an exception
						if (jobState != BG_JOB_STATE.BG_JOB_STATE_ACKNOWLEDGED                         // Transfer successful
						    && jobState != BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED					   // Transfer successful
						    && jobState != BG_JOB_STATE.BG_JOB_STATE_CANCELLED)                        // Job was previously cancelled.
						{
							if (!notificationNeeded)
							{
								ShowNotification();
								notificationNeeded = true;
							}
							job.Cancel();
						}
					}
				}
			}
		}

		// Shows the license notification by starting the UI program.
		static void ShowNotification()
		{
		    var helpLink = "https://www.vendor.example/links/embedded-per-usage-license-connectivity";

            UserSettings.StartUiProgram(
				string.Format(
					CultureInfo.InvariantCulture,
					"/notify-license \"{0}\" {1} {2}",
					"Per-usage licensing is not being reported as required by the license agreement.", "warning",
					helpLink),
				false);
		}

		static DateTime FileTimeToDateTime(_FILETIME fileTime)
		{
			long hFT2 = (((long) fileTime.dwHighDateTime) << 32) | ((long) fileTime.dwLowDateTime);
			return DateTime.FromFileTime(hFT2);
		}
	}
}
