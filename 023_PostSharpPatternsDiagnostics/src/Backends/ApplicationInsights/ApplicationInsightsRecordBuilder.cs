/*
 * Turns each log record into an Application Insights telemetry item. BeginRecord picks an
 * ExceptionTelemetry for failure records or a TraceTelemetry for every other kind, keeps that
 * item's property dictionary (and, for failures, its metrics dictionary), and fills in level,
 * record kind, type, member and context id. The Set overrides then add formatted values to those
 * dictionaries before handing the same data to the base text builder, which assembles the message
 * text. Write puts that text on the telemetry and tracks it through the client, and Reset drops
 * the per-record state so the next BeginRecord starts fresh.
 */
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Channel;
using PostSharp.Patterns.Diagnostics.Backends;
using System;
using Microsoft.ApplicationInsights.DataContracts;
using PostSharp.Patterns.Formatters;
using System.Collections.Generic;

namespace PostSharp.Patterns.Diagnostics.Backends.ApplicationInsights
{
    /// <summary>
    /// Implementation of <see cref="LogRecordBuilder"/> for the <see cref="ApplicationInsightsLoggingBackend"/> class.
    /// </summary>
    public class ApplicationInsightsRecordBuilder : TextRecordBuilder
    {
        private readonly TelemetryClient telemetryClient;
        private ITelemetry telemetry;
        private IDictionary<string, string> properties;
        private IDictionary<string, double> metrics;
        /// <summary>
        /// Shared placeholder for the ExceptionTelemetry constructor; SetException replaces it with
        /// the real exception.
        /// </summary>
        private static readonly Exception dummyException = new Exception();

        /// <summary>
        /// One reusable buffer for every GetString call, so each value is turned into a string
        /// before the next value is formatted.
        /// </summary>
        private readonly UnsafeStringBuilder stringBuilder = new UnsafeStringBuilder( 2048, true );
        /// <summary>
        /// Supplies the per-index property keys, so each parameter of a call gets its own type,
        /// name and value entries instead of overwriting the others.
        /// </summary>
        private readonly ParamStringCache paramStringCache = new ParamStringCache();
        private LoggingOptions options;
        private LoggingProfile profile;


        /// <summary>
        /// Initializes a new <see cref="ApplicationInsightsRecordBuilder"/>.
        /// </summary>
        public ApplicationInsightsRecordBuilder( TelemetryClient telemetryClient, ApplicationInsightsLoggingBackend backend)
            : base(backend)
        {
            this.telemetryClient = telemetryClient;
        }

        /// <inheritdoc/>
        public override void BeginRecord( LoggingContext context, ref LogRecordInfo logRecordInfo, ref LogMemberInfo logMemberInfo )
        {
            base.BeginRecord( context, ref logRecordInfo, ref logMemberInfo );

            // Options are read later by SetParameter to decide which parameter details become
            // properties.
            this.options = logRecordInfo.Options;
            this.profile = logMemberInfo.Profile;
            var level = logRecordInfo.Options.Level;

            switch (logRecordInfo.RecordKind)
            {
                case LogRecordKind.Failure:
                    // Severity comes from GetSeverityLevel and is null for a level that method
                    // does not map.
                    var exceptionTelemetry = new ExceptionTelemetry(dummyException) { SeverityLevel = GetSeverityLevel( level ) };
                    this.properties = exceptionTelemetry.Properties;
                    this.metrics = exceptionTelemetry.Metrics;
                    this.telemetry = exceptionTelemetry;
                    break;

                // Only failure records assign metrics, so SetExecutionTime's null check skips
                // ExecutionTime for trace records once Reset has cleared metrics.
                default:
                    var traceTelemetry = new TraceTelemetry { SeverityLevel = GetSeverityLevel(level) };
                    this.properties = traceTelemetry.Properties;
                    this.telemetry = traceTelemetry;
                    break;
            }

            this.properties[ "Level" ] = EnumFormatter.GetString(level);
            this.properties[ "RecordKind" ] = EnumFormatter.GetString( logRecordInfo.RecordKind );
            // The category must be a LoggingCategoryNamespace; any other category type makes this
            // cast throw.
            this.properties[ "Type" ] = ( (LoggingCategoryNamespace) logMemberInfo.Category ).FullName;
            this.properties[ "Member" ] = logMemberInfo.MemberName;
            // A context id of zero is treated as absent, so no ContextId property is written.
            if (context.Id != 0L)
                this.properties[ "ContextId" ] = GetString(context.Id, Int64Formatter.Instance);

            // The message text starts with the record kind, a delimiter and the member name; later
            // Set calls append the rest through the base class.
            this.AppendRecordKind();
            this.AppendDelimiter();
            this.AppendMemberName( ref logRecordInfo, ref logMemberInfo );
        }

        private string GetString<T>(T value, IFormatter<T> formatter)
        {
            // Clearing first keeps text from a previous value out of the result.
            this.stringBuilder.Clear();

            formatter.Write(this.stringBuilder, value);
            
            return this.stringBuilder.ToString();
        }

        /// <inheritdoc/>
        public override void SetException( Exception exception )
        {
            // The cast holds only when BeginRecord saw a Failure record; for any other kind the
            // telemetry is a TraceTelemetry and the cast throws.
            base.SetException( exception );
            ((ExceptionTelemetry)this.telemetry).Exception = exception;
        }

        /// <inheritdoc/>
        public override void SetThis<T>( T value, IFormatter<T> formatter )
        {
            this.properties[ "ThisValue" ] = GetString(value, formatter);
            base.SetThis( value, formatter );
        }

        /// <inheritdoc/>
        public override void SetExecutionTime( double executionTime, bool isOvertime )
        {
            if ( this.metrics != null )
                this.metrics[ "ExecutionTime" ] = executionTime;

            base.SetExecutionTime( executionTime, isOvertime );
        }

        /// <inheritdoc/>
        public override void SetParameter<T>( int index, string parameterName, ParameterDirection direction,
                                              string typeName, T value,
                                              IFormatter<T> formatter )
        {
            // For Change records, parameter 0 is stored as OldValue and parameter 1 as NewValue;
            // any other index adds no property but still reaches the base builder.
            if (this.RecordKind == LogRecordKind.Change)
            {
                // Add special parameters for changes.
                if ( index == 0 )
                {
                    this.properties[ "OldValue" ] = GetString(value, formatter);
                }
                else if ( index == 1 )
                {
                    this.properties[ "NewValue" ] = GetString(value, formatter);
                }
            }
            else
            {

                if ( this.options.IncludeParameterType )
                    this.properties[ this.paramStringCache.GetParamTypeString( index ) ] = typeName;

                if ( this.options.IncludeParameterName )
                    this.properties[ this.paramStringCache.GetParamNameString( index ) ] = parameterName;

                if ( this.options.IncludeParameterValue )
                   this.properties[ this.paramStringCache.GetParamValueString( index ) ] = GetString(value, formatter);
            }

            base.SetParameter( index, parameterName, direction, typeName, value, formatter );
        }

        /// <inheritdoc/>
        public override void SetReturnValue<T>(T value, IFormatter<T> formatter)
        {
            this.properties["ReturnValue"] = GetString(value, formatter);
            base.SetReturnValue(value, formatter);
        }

        /// <inheritdoc/>
        protected override void Write( UnsafeString message )
        {
            // SourceType is set just before tracking, so every tracked item carries it.
            this.properties[ "SourceType" ] = "PostSharp.Patterns.Diagnostics";

            var traceTelemetry = this.telemetry as TraceTelemetry;
            if (traceTelemetry != null)
            {
                traceTelemetry.Message = message.ToString();
            }
            else
            {
                // If the telemetry object was not used as a TraceTelemetry object, the message goes to the properties
                this.properties["Message"] = message.ToString();
            }

            // Tracking sends the item the Set calls have been filling since BeginRecord.
            this.telemetryClient.Track(this.telemetry);
        }

        /// <summary>
        /// Debug and Trace both become Verbose, Fatal becomes Critical, and any unlisted value
        /// yields null, leaving the severity unset.
        /// </summary>
        private static SeverityLevel? GetSeverityLevel(LogLevel logLevel)
        {
            switch (logLevel)
            {
                case LogLevel.Debug:
                case LogLevel.Trace:
                    return SeverityLevel.Verbose;

                case LogLevel.Info:
                    return SeverityLevel.Information;

                case LogLevel.Warning:
                    return SeverityLevel.Warning;

                case LogLevel.Error:
                    return SeverityLevel.Error;

                case LogLevel.Fatal:
                    return SeverityLevel.Critical;
            }
            return null;
        }


        /// <summary>
        /// Telemetry, properties and metrics are cleared, but the options, the profile and the
        /// string buffer are kept and overwritten or reused by the next record.
        /// </summary>
        protected override void Reset()
        {
            this.telemetry = null;
            this.properties = null;
            this.metrics = null;
            base.Reset();
        }
    }
}
