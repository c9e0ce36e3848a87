/*
 * At most once per calendar day, scans the platform's background transfer jobs whose display name
 * begins with "PostSharp". It cancels those older than the offline allowance that never reached a
 * transferred, acknowledged or cancelled state. The registry stores the last day checked, so
 * CheckJobStatus returns early on later calls the same day. The first stale job found also
 * triggers a single non-blocking UI notification.
 */
using System;
using PostSharp.Platform;
using PostSharp.Sdk.User;
using PostSharp.Settings.PostSharpIL.Ceip.Bits;
using System.Globalization;

namespace PostSharp.Settings
{
  class PerUsageLicenseUploadCheck
  {
    private const string uploadCheckKeyName = "UploadCheck";
    private const string uploadCheckDateKeyName = "LastUploadCheckDate";
    private const int maximumDaysOffline = 7;

    /// <summary>
    /// Records today's date before returning true, so a second call on the same day returns false
    /// even if the scan that follows fails.
    /// </summary>
    internal static bool ShouldCheckPerUsageLicense( DateTime now )
	{
      IRegistryKey key = UserSettings.OpenRegistryKey( false, true, PerUsageLicenseUploadCheck.uploadCheckKeyName );
	  DateTime lastDate;
	  if ( UserSettings.TryGetDateTimeFromRegistry( key, uploadCheckDateKeyName, out lastDate ) )
	  {
		  if ( lastDate.Date.Equals( now.Date ) ) return false;
	  }
      key.SetValueDateTime( uploadCheckDateKeyName, now.Date );

	  return true;
	}

	public static void CheckJobStatus( DateTime now )
	{
      if ( !ShouldCheckPerUsageLicense( now ) ) return;

      // With maximumDaysOffline 7, a call on day 10 gives a deadline of day 4; jobs created on day
      // 4 or later are still within the allowance and are skipped.
      DateTime deadline = now.Date.AddDays( -(maximumDaysOffline - 1) );

      IBackgroundCopyManager manager = new BackgroundCopyManagerClass();

      IEnumBackgroundCopyJobs enumJobs;
      manager.EnumJobs( EnumJobFlags.None, out enumJobs );

      bool notified = false;

      uint count;
      enumJobs.GetCount( out count );
      for ( int i = 0; i < count; i++ )
      {
        IBackgroundCopyJob job;
        uint actualItems = 0;
        enumJobs.Next( 1, out job, ref actualItems );

        string displayName;
        job.GetDisplayName( out displayName );
        if ( displayName.StartsWith( "PostSharp") )
        {
          _BG_JOB_TIMES times;
          job.GetTimes( out times );
          if ( FileTimeToDateTime( times.CreationTime ) >= deadline ) continue;

          BG_JOB_STATE state;
          job.GetState( out state );

          if ( state == BG_JOB_STATE.BG_JOB_STATE_ACKNOWLEDGED || state == BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED || state == BG_JOB_STATE.BG_JOB_STATE_CANCELLED ) continue;

          // The notification shows at most once per call, however many jobs are cancelled.
          if ( !notified )
          {
            ShowNotification();
            notified = true;
          }

          job.Cancel();
        }
      }
    }

    private static void ShowNotification()
    {
      String args =
        String.Format(
            CultureInfo.InvariantCulture,
            "/notify-license \"{0}\" {1} {2}",
            "Per-usage licensing is not being reported as required by the license agreement.",
            "warning",
            "https://licensing.example/links/embedded-per-usage-license-connectivity" );

      UserSettings.StartUiProgram( args, blockingChildProcess: false );
    }

    /// <summary>
    /// Combines the two 32-bit halves into a 64-bit file time, which DateTime.FromFileTime converts
    /// to local time.
    /// </summary>
    private static DateTime FileTimeToDateTime( _FILETIME fileTime )
    {
      return DateTime.FromFileTime( ( (long) fileTime.dwHighDateTime << 32 ) | fileTime.dwLowDateTime );
    }
  }
}
