/*
 * Holds per-role options for custom log records: the level for activities (Debug by default), for
 * failures and for exceptions (both Error by default), plus a flag for source line info. Every
 * setter stores the value and then raises PropertyChanged with the property's name, even when the
 * new value equals the old one, so listeners must tolerate repeated notifications. Instances are
 * created only inside the assembly; LoggingRoleConfiguration makes one per role.
 */
using System.ComponentModel;

namespace PostSharp.Patterns.Diagnostics
{
    public sealed class CustomRecordLoggingOptions : INotifyPropertyChanged
    {
        private LogLevel activityLevel = LogLevel.Debug;
        private LogLevel failureLevel = LogLevel.Error;
        private LogLevel exceptionLevel = LogLevel.Error;
        private bool includeSourceLineInfo;

        internal CustomRecordLoggingOptions()
        {
        }

        public LogLevel ActivityLevel
        {
            get => this.activityLevel;
            set
            {
                this.activityLevel = value;
                this.OnPropertyChanged(nameof(this.ActivityLevel));
            }
        }

        public LogLevel FailureLevel
        {
            get => this.failureLevel;
            set
            {
                this.failureLevel = value;
                this.OnPropertyChanged(nameof(this.FailureLevel));
            }
        }

        public LogLevel ExceptionLevel
        {
            get => this.exceptionLevel;
            set
            {
                this.exceptionLevel = value;
                this.OnPropertyChanged(nameof(this.ExceptionLevel));
            }
        }

        public bool IncludeSourceLineInfo
        {
            get => this.includeSourceLineInfo;
            set
            {
                this.includeSourceLineInfo = value;
                this.OnPropertyChanged(nameof(this.IncludeSourceLineInfo));
            }
        }

        /// <summary>
        /// Stays null until someone subscribes, which is why OnPropertyChanged uses a
        /// null-conditional invoke.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

    }
}
