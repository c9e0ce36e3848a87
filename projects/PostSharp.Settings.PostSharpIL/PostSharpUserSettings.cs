using System.ComponentModel;
using System.Runtime.CompilerServices;
using PostSharp.Platform;
using PostSharp.Sdk.User;
using PostSharp.Settings.Abstractions;

namespace PostSharp.Settings.PostSharpIL
{
    /// <summary>
    /// The user's settings as the settings pages see them (<see cref="IUserSettings"/>), kept where the settings
    /// command line and the compiler keep them (<see cref="UserSettings"/>, the registry): the per-kind error reporting
    /// choices are those the report form asks about when the overall choice is to ask. Declared in no part
    /// (121's services root creates it). It tells of the changes made through it (the telemetry page listens).
    /// </summary>
    internal class PostSharpUserSettings : IUserSettings, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public AbstractReportingAction UsageReportingAction
        {
            get => UserSettings.UsageReportingAction.ToAbstract();
            set { UserSettings.UsageReportingAction = value.FromAbstract(); this.OnPropertyChanged(); }
        }

        public AbstractReportingAction ExceptionReportingAction
        {
            get => UserSettings.NewExceptionReportingAction.ToAbstract();
            set { UserSettings.NewExceptionReportingAction = value.FromAbstract(); this.OnPropertyChanged(); }
        }

        public AbstractReportingAction PerformanceProblemReportingAction
        {
            get => UserSettings.NewPerformanceProblemReportingAction.ToAbstract();
            set { UserSettings.NewPerformanceProblemReportingAction = value.FromAbstract(); this.OnPropertyChanged(); }
        }

        public string AffectedProductNames => "PostSharp";

        public bool WarnAboutLicenseExpiration
        {
            get => GetInt( nameof(this.WarnAboutLicenseExpiration), 1 ) != 0;
            set { SetInt( nameof(this.WarnAboutLicenseExpiration), value ? 1 : 0 ); this.OnPropertyChanged(); }
        }

        public bool WarnAboutSubscriptionExpiration
        {
            get => GetInt( nameof(this.WarnAboutSubscriptionExpiration), 1 ) != 0;
            set { SetInt( nameof(this.WarnAboutSubscriptionExpiration), value ? 1 : 0 ); this.OnPropertyChanged(); }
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

        private void OnPropertyChanged( [CallerMemberName] string propertyName = null )
            => this.PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( propertyName ) );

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
