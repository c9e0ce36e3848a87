using PostSharp.Platform;
using PostSharp.Sdk.User;
using PostSharp.Settings.Abstractions;

namespace PostSharp.Settings.PostSharpIL
{
    /// <summary>
    /// The user's settings as the settings pages see them (<see cref="IUserSettings"/>), kept where the settings
    /// command line and the compiler keep them (<see cref="UserSettings"/>, the registry). Declared in no part
    /// (121's services root creates it).
    /// </summary>
    internal class PostSharpUserSettings : IUserSettings
    {
        public AbstractReportingAction UsageReportingAction
        {
            get => UserSettings.UsageReportingAction.ToAbstract();
            set => UserSettings.UsageReportingAction = value.FromAbstract();
        }

        public AbstractReportingAction ExceptionReportingAction
        {
            get => UserSettings.ErrorReportingAction.ToAbstract();
            set => UserSettings.ErrorReportingAction = value.FromAbstract();
        }

        public AbstractReportingAction PerformanceProblemReportingAction
        {
            get => ((ReportingAction) GetInt( nameof(this.PerformanceProblemReportingAction), (int) ReportingAction.Ask )).ToAbstract();
            set => SetInt( nameof(this.PerformanceProblemReportingAction), (int) value.FromAbstract() );
        }

        public string AffectedProductNames => "PostSharp";

        public bool WarnAboutLicenseExpiration
        {
            get => GetInt( nameof(this.WarnAboutLicenseExpiration), 1 ) != 0;
            set => SetInt( nameof(this.WarnAboutLicenseExpiration), value ? 1 : 0 );
        }

        public bool WarnAboutSubscriptionExpiration
        {
            get => GetInt( nameof(this.WarnAboutSubscriptionExpiration), 1 ) != 0;
            set => SetInt( nameof(this.WarnAboutSubscriptionExpiration), value ? 1 : 0 );
        }

        /// <summary>Every property reads the registry, so there is nothing kept to read again.</summary>
        public void Refresh()
        {
        }

        public void ResetDeviceId()
        {
            using ( IRegistryKey key = UserSettings.OpenRegistryKey( false, true ) )
            {
                key.DeleteValue( "DeviceId", false );
            }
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
