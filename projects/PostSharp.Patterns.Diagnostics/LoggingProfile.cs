using System;
using PostSharp.Serialization;

namespace PostSharp.Patterns.Diagnostics
{
    /// <summary>
    /// What is logged of a method: the options of its ordinary records and of its exception records, and whether
    /// execution times, awaited tasks and source positions are written. The weaver gives each logged method the
    /// profile named by its <c>[Log]</c> attribute; the profiles are written into the woven assembly by the portable
    /// formatter.
    /// </summary>
    [PSerializable]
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

        /// <summary>
        /// Gets or sets the kinds of records that the woven code writes (the kinds of records of the methods and
        /// locations; by default all of them).
        /// </summary>
        public LogRecordKind EnabledRecordKinds { get; set; } = LogRecordKind.MethodEntry | LogRecordKind.MethodSuccess | LogRecordKind.MethodException |
                                                                LogRecordKind.MethodOvertime | LogRecordKind.AsyncMethodAwait | LogRecordKind.AsyncMethodResume |
                                                                LogRecordKind.IteratorYield | LogRecordKind.IteratorMoveNext | LogRecordKind.ValueChanged;

        /// <summary>
        /// Gets or sets the role whose backend and sources the records of the profile go to (<see cref="LoggingRoles.Tracing"/>
        /// by default).
        /// </summary>
        public string Role { get; set; } = LoggingRoles.Tracing;

        /// <summary>
        /// Gets or sets whether the woven code asks whether a record is enabled in the current context (its context-local
        /// verbosity) rather than of the source alone.
        /// </summary>
        public bool AllowDynamicEnabling { get; set; }

        /// <summary>
        /// Gets the backend of the profile's role.
        /// </summary>
        public LoggingBackend Backend => LoggingServices.Roles[this.Role].Backend;

        /// <summary>
        /// Gets the source of a type in the profile's role.
        /// </summary>
        public LoggingAbstractSource GetAbstractSource( Type type ) => LoggingServices.Roles[this.Role].GetAbstractSource( type );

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
            this.EnabledRecordKinds = overridingProfile.EnabledRecordKinds;
            this.Role = overridingProfile.Role;
            this.AllowDynamicEnabling = overridingProfile.AllowDynamicEnabling;
        }

        public override string ToString() => "LoggingProfile " + this.Name;
    }

    /// <summary>
    /// Options of the records of a method: their level and what they show of the parameters.
    /// </summary>
    [PSerializable]
    public class LoggingOptions
    {
        public LogLevel Level { get; set; } = LogLevel.Debug;

        public bool IncludeParameterName { get; set; } = true;

        public bool IncludeParameterType { get; set; }

        public bool IncludeParameterValue { get; set; } = true;

        public bool IncludeReturnValue { get; set; } = true;

        public bool IncludeThisValue { get; set; }
    }
}
