using System.ComponentModel;
using PostSharp.Patterns.Diagnostics.Custom;

namespace PostSharp.Patterns.Diagnostics;

/// <summary>
/// Options to control which requests <see cref="LogRecord"/>s are created for.
/// </summary>
public sealed class CustomRecordLoggingOptions : INotifyPropertyChanged, ILogActivityOptions
{
    private LogLevel openLevel = LogLevel.Debug;
    private LogLevel failureLevel = LogLevel.Error;
    private LogLevel exceptionLevel = LogLevel.Error;
    private bool includeSourceLineInfo;

    internal CustomRecordLoggingOptions()
    {
    }

    /// <summary>
    /// Gets or sets the <see cref="LogLevel"/> at which activity open
    /// and activity close records should be logged.
    /// </summary>
    public LogLevel ActivityLevel
    {
        get => this.openLevel;

        set
        {
            this.openLevel = value;
            this.OnPropertyChanged(nameof(this.ActivityLevel));
        }
    }

    /// <summary>
    /// Gets or sets the <see cref="LogLevel"/> at which failed activity close records should be logged.
    /// </summary>
    public LogLevel FailureLevel
    {
        get => this.failureLevel;

        set
        {
            this.failureLevel = value;
            this.OnPropertyChanged(nameof(this.FailureLevel));
        }
    }

    /// <summary>
    /// Gets or sets the <see cref="LogLevel"/> at which exceptions are logged.
    /// </summary>
    public LogLevel ExceptionLevel
    {
        get => this.exceptionLevel;

        set
        {
            this.exceptionLevel = value;
            this.OnPropertyChanged(nameof(this.ExceptionLevel));
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether source line information
    /// should be included in log records.
    /// </summary>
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
    /// Occurs when a property value changes.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raises the <see cref="PropertyChanged"/> event.
    /// </summary>
    private void OnPropertyChanged(string propertyName) => this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
