/*
 * Turns one PostSharp log record into a dictionary of string properties plus a text message, then
 * sends it to Xamarin Insights. BeginRecord fills the fixed properties and the track identifier.
 * The Set overrides add values as the record is built. Write sends the record as a tracked event,
 * or as a report with a mapped severity when an exception was set. Reset clears the per-record
 * state so the builder can be reused. All formatting shares one string builder, so each formatted
 * value is copied out as a string before the next is formatted.
 */
using PostSharp.Patterns.Diagnostics;
using PostSharp.Patterns.Diagnostics.Backends;
using PostSharp.Patterns.Diagnostics.Formatters;
using PostSharp.Patterns.Formatters;
using System;
using System.Collections.Generic;

namespace PostSharp.Patterns.Diagnostics.Backends.XamarinInsights
{
    public class XamarinInsightsRecordBuilder : TextRecordBuilder
    {
        #region Fields & properties     
        private string trackIdentifier;
        private Exception exception;
        private LogLevel level;
        private LoggingOptions options;
        /// <summary>
        /// Shared scratch buffer: GetString clears it on every call, so a result is usable only
        /// after the ToString copy.
        /// </summary>
        private readonly UnsafeStringBuilder stringBuilder = new UnsafeStringBuilder( 128, true );
        private readonly ParamStringCache paramStringCache = new ParamStringCache();
        /// <summary>
        /// Reused across records and emptied by Reset; the indexer overwrites, so a key set twice
        /// keeps its last value.
        /// </summary>
        private readonly Dictionary<string, string> properties = new Dictionary<string, string>( 32 );
        #endregion


        public XamarinInsightsRecordBuilder( XamarinInsightsLoggingBackend backend ) : base( backend )
        {
        }

        #region Overrides    
        public override void BeginRecord( LoggingContext context, ref LogRecordInfo logRecordInfo, ref LogMemberInfo logMemberInfo )
        {
            base.BeginRecord(context, ref logRecordInfo, ref logMemberInfo);
            properties["Level"] = GetString(logRecordInfo.Options.Level);
            properties["RecordKind"] = GetString(logRecordInfo.RecordKind);
            properties["Type"] = ((LoggingCategoryNamespace)logMemberInfo.Category).FullName;
            properties["Member"] = logMemberInfo.MemberName;
            // ContextId is only added when the context id is nonzero.
            if (context.Id != 0)
            {
                properties["ContextId"] = GetString(context.Id);
            }

            // For custom records the identifier is not set here, so it keeps whatever value Reset
            // left.
            if (logRecordInfo.RecordKind != LogRecordKind.CustomRecord)
            {
                // Example: record kind K, category N.T and member M give "K N.T.M".
                trackIdentifier = GetString(logRecordInfo.RecordKind) + " " + ((LoggingCategoryNamespace)logMemberInfo.Category).FullName + "." + logMemberInfo.MemberName;
            }
            // Level and options are kept because SetParameter and Write no longer receive
            // logRecordInfo.
            level = logRecordInfo.Options.Level;
            options = logRecordInfo.Options;
            AppendRecordKind();
            AppendDelimiter();
            AppendMemberName(ref logRecordInfo, ref logMemberInfo);
        }
        #region Helper methods
        private string GetString<T>(T value)
        {
            return GetString<T>(value, LoggingFormattersRegistry.GetFormatter<T>());
        }

        /// <summary>
        /// Formats with the supplied formatter rather than the registry lookup that the overload
        /// above performs.
        /// </summary>
        private string GetString<T>(T value, IFormatter<T> formatter)
        {
            this.stringBuilder.Clear();
            formatter.Write(this.stringBuilder, value);
            return stringBuilder.ToString();
        }
        #endregion

        public override void SetExecutionTime(double executionTime, bool isOvertime)
        {
            properties["ExecutionTime"] = GetString(executionTime);
            base.SetExecutionTime(executionTime, isOvertime);
        }

        public override void SetException(Exception exception)
        {
            this.exception = exception;
            base.SetException(exception);
        }

        public override void SetThis<T>(T value, IFormatter<T> formatter)
        {
            properties["ThisValue"] = GetString(value, formatter);
            base.SetThis<T>(value, formatter);
        }

        public override void SetParameter<T>(int index, string parameterName, ParameterDirection direction, string typeName, T value, IFormatter<T> formatter)
        {
            // For ValueChanged records, only index 0 (old value) and index 1 (new value) are
            // stored; other indexes add no property.
            if (this.RecordKind == LogRecordKind.ValueChanged)
            {
                if (index == 0)
                    properties["OldValue"] = GetString(value, formatter);
                else if (index == 1)
                    properties["NewValue"] = GetString(value, formatter);
            }
            else
            {
                // The three flags act independently, and the cache supplies the per-index key for
                // each kind of entry.
                if (options.IncludeParameterType)
                {
                    properties[paramStringCache.GetParamTypeString(index)] = typeName;
                }
                if (options.IncludeParameterName)
                {
                    properties[paramStringCache.GetParamNameString(index)] = parameterName;
                }
                if (options.IncludeParameterValue)
                {
                    properties[paramStringCache.GetParamValueString(index)] = GetString(value, formatter);
                }
            }
            // The base call still runs, so the value also reaches the text message that Write
            // later receives.
            base.SetParameter<T>(index, parameterName, direction, typeName, value, formatter);
        }

        public override void SetReturnValue<T>(T value, IFormatter<T> formatter)
        {
            properties["ReturnValue"] = GetString(value, formatter);
            base.SetReturnValue<T>(value, formatter);
        }

        private static Xamarin.Insights.Severity GetSeverityLevel(LogLevel logLevel)
        {
            // Trace, Debug, Info and Warning all map to Warning, and so does any unlisted level;
            // only Error and Critical keep their own severity.
            switch (logLevel)
            {
                case LogLevel.Trace:
                case LogLevel.Debug:
                case LogLevel.Info:
                case LogLevel.Warning:
                    return Xamarin.Insights.Severity.Warning;
                case LogLevel.Error:
                    return Xamarin.Insights.Severity.Error;
                case LogLevel.Critical:
                    return Xamarin.Insights.Severity.Critical;
                default:
                    return Xamarin.Insights.Severity.Warning;
            }
        }
        protected override void Write(UnsafeString message)
        {
            this.properties["SourceType"] = "PostSharp.Patterns.Diagnostics";
            this.properties["Message"] = message.ToString();
            // Whether SetException ran for this record decides between an event and an exception
            // report.
            if (exception == null)
                Xamarin.Insights.Track(trackIdentifier, properties);
            else
                Xamarin.Insights.Report(exception, properties, GetSeverityLevel(level));
        }


        /// <summary>
        /// Level and options are not cleared here; the next BeginRecord overwrites them.
        /// </summary>
        protected override void Reset()
        {
            properties.Clear();
            exception = null;
            trackIdentifier = null;
            base.Reset();
        }
        #endregion

    }
}
