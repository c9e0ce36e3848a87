using PostSharp.Platform;
using PostSharp.Sdk.User;

namespace PostSharp.Sdk.User
{
    /// <summary>What the settings programs record about a reported issue (an error report waiting in the queue).</summary>
    public enum ReportingStatus
    {
        /// <summary>The user agreed to send the report.</summary>
        MustSend,

        /// <summary>The HQ program of the 3.x-4.3 line (105) records it on an issue whose report the user sent.</summary>
        Ignored
    }
}

namespace PostSharp.Settings
{
    /// <summary>
    /// The user settings that the settings window program reads and writes beyond those of the engine's
    /// <see cref="UserSettings"/> (which this assembly cannot extend otherwise): the per-kind error reporting choices
    /// of the report form and telemetry page, the issue statuses of queued reports, whether the welcome page was shown,
    /// and the "never ask again" of the tools page. Kept in the same registry key as the other settings.
    /// </summary>
    public static class UserSettingsExtensions
    {
        private const string issuesKeyName = "Issues";

        extension( UserSettings )
        {
            /// <summary>What to do with an exception report when <see cref="UserSettings.ErrorReportingAction"/> says to ask.</summary>
            public static ReportingAction NewExceptionReportingAction
            {
                get => GetReportingAction( "NewExceptionReportingAction" );
                set => SetInt( "NewExceptionReportingAction", (int) value );
            }

            /// <summary>What to do with a performance-problem report when <see cref="UserSettings.ErrorReportingAction"/> says to ask.</summary>
            public static ReportingAction NewPerformanceProblemReportingAction
            {
                get => GetReportingAction( "NewPerformanceProblemReportingAction" );
                set => SetInt( "NewPerformanceProblemReportingAction", (int) value );
            }

            public static bool NuGetWelcomePageDisplayed
            {
                get => GetInt( "NuGetWelcomePageDisplayed", 0 ) != 0;
                set => SetInt( "NuGetWelcomePageDisplayed", value ? 1 : 0 );
            }

            /// <summary>Whether 105's Roslyn installer has installed Roslyn (value <c>IsRoslynInstalled</c>).</summary>
            public static bool IsRoslynInstalled
            {
                get => GetInt( "IsRoslynInstalled", 0 ) != 0;
                set => SetInt( "IsRoslynInstalled", value ? 1 : 0 );
            }

            /// <summary>Whether 105's Roslyn installer asks to install Roslyn (value <c>AskInstallRoslyn</c>).</summary>
            public static bool AskInstallRoslyn
            {
                get => GetInt( "AskInstallRoslyn", 1 ) != 0;
                set => SetInt( "AskInstallRoslyn", value ? 1 : 0 );
            }

            /// <summary>Records where the HQ program of the 3.x-4.3 line (105) is (string value <c>PostSharpHqPath</c>).</summary>
            public static void SetPostSharpHqPath( string path )
            {
                using ( IRegistryKey key = UserSettings.OpenRegistryKey( false, true ) )
                {
                    ((UserRegistryKey) key).SetValue( "PostSharpHqPath", path );
                }
            }

            /// <summary>Sets what <see cref="UserSettings.InstallVsxAskQuestion"/> reads.</summary>
            public static void SetInstallVsxAskQuestion( bool value ) => SetInt( "InstallVsxAskQuestion", value ? 1 : 0 );

            /// <summary>Records the status of the issue of hash <paramref name="issueHash"/>; <c>false</c> if the registry can't be written.</summary>
            public static bool TryChangeIssueStatus( string issueHash, ReportingStatus status )
            {
                try
                {
                    using ( IRegistryKey key = UserSettings.OpenRegistryKey( false, true, issuesKeyName ) )
                    {
                        ((UserRegistryKey) key).SetDWordValue( issueHash, (int) status );
                        return true;
                    }
                }
                catch ( System.SystemException )
                {
                    return false;
                }
            }
        }

        private static ReportingAction GetReportingAction( string name )
        {
            int value = GetInt( name, (int) ReportingAction.Ask );
            return value >= (int) ReportingAction.Ask && value <= (int) ReportingAction.No ? (ReportingAction) value : ReportingAction.Ask;
        }

        private static int GetInt( string name, int defaultValue )
        {
            using ( IRegistryKey key = UserSettings.OpenRegistryKey( false, false ) )
            {
                return key?.GetValue( name, null ) is int i ? i : defaultValue;
            }
        }

        private static void SetInt( string name, int value )
        {
            using ( IRegistryKey key = UserSettings.OpenRegistryKey( false, true ) )
            {
                ((UserRegistryKey) key).SetDWordValue( name, value );
            }
        }
    }
}
