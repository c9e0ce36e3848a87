using System;

namespace PostSharp.Patterns.Diagnostics
{
    /// <summary>
    /// What is logged of a method: the options of its ordinary records and of its exception records, and whether
    /// execution times, awaited tasks and source positions are written. The weaver gives each logged method the
    /// profile named by its <c>[Log]</c> attribute.
    /// </summary>
    public class LoggingProfile
    {
        public LoggingProfile()
        {
        }

        public LoggingProfile( string name ) => this.Name = name;

        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the options of the entry and success records.
        /// </summary>
        public LoggingOptions DefaultOptions { get; set; } = new LoggingOptions();

        /// <summary>
        /// Gets or sets the options of the exception records.
        /// </summary>
        public LoggingOptions ExceptionOptions { get; set; } = new LoggingOptions { Level = LogLevel.Warning };

        public bool IncludeExecutionTime { get; set; }

        /// <summary>
        /// Gets or sets the execution time (in milliseconds) above which the success record is written as overtime.
        /// </summary>
        public int ExecutionTimeThreshold { get; set; }

        public bool IncludeAwaitedTask { get; set; }

        public bool IncludeSourceLineInfo { get; set; }

        internal void Initialize( string name )
        {
            if ( this.Name == null )
            {
                this.Name = name;
            }
        }

        /// <summary>
        /// Creates a profile of a given name with the default options (the build-time configuration adds one where
        /// a project's configuration names a profile it does not have yet).
        /// </summary>
        public static LoggingProfile CreateDefault( string name ) => new LoggingProfile( name );

        /// <summary>
        /// Takes the options of a profile of the same name from a configuration that overrides this one.
        /// </summary>
        internal void Merge( LoggingProfile overridingProfile )
        {
            this.DefaultOptions = overridingProfile.DefaultOptions;
            this.ExceptionOptions = overridingProfile.ExceptionOptions;
            this.IncludeExecutionTime = overridingProfile.IncludeExecutionTime;
            this.ExecutionTimeThreshold = overridingProfile.ExecutionTimeThreshold;
            this.IncludeAwaitedTask = overridingProfile.IncludeAwaitedTask;
            this.IncludeSourceLineInfo = overridingProfile.IncludeSourceLineInfo;
        }

        public override string ToString() => "LoggingProfile " + this.Name;
    }

    /// <summary>
    /// Options of the records of a method: their level and what they show of the parameters.
    /// </summary>
    public class LoggingOptions
    {
        public LogLevel Level { get; set; } = LogLevel.Debug;

        public bool IncludeParameterName { get; set; } = true;

        public bool IncludeParameterType { get; set; }

        public bool IncludeParameterValue { get; set; } = true;

        public bool IncludeReturnValue { get; set; } = true;

        public bool IncludeThisArgument { get; set; }
    }
}
