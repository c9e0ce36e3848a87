using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Threading;

namespace PostSharp.Patterns.Diagnostics
{
   /// <summary>
   /// Values rise with severity from Trace (1) to Critical (6), and None (0) sits below all of
   /// them. A numeric comparison between two levels therefore orders them by severity, and
   /// renumbering would change the result of any such comparison.
   /// </summary>
   public enum LogLevel : int
   {
      None = 0,
      Trace = 1,
      Debug = 2,
      Info = 3,
      Warning = 4,
      Error = 5,
      Critical = 6
   }

   /// <summary>
   /// Each kind has its own bit, so several kinds can be OR-ed into one mask. For example,
   /// MethodEntry | MethodSuccess = 6. Bit value 1 is not assigned. The highest kind is 65536 (bit
   /// 16), which leaves bits up to 30 free below the int sign bit.
   /// </summary>
   [Flags]
   public enum LogRecordKind : int
   {
      /// <summary>
      /// None is zero, so (mask &amp; None) != 0 is always false. Test for None by comparing the
      /// whole mask with it instead.
      /// </summary>
      None = 0,
      MethodEntry = 2,
      MethodSuccess = 4,
      MethodException = 8,
      AsyncMethodAwait = 16,
      AsyncMethodResume = 32,
      ValueChanged = 64,
      CustomRecord = 128,
      CustomActivityEntry = 256,
      CustomActivityException = 512,
      CustomActivitySuccess = 1024,
      CustomActivityFailure = 2048,
      IteratorYield = 4096,
      IteratorMoveNext = 8192,
      ExecutionPoint = 16384,
      MethodOvertime = 32768,
      CustomActivityExit = 65536,
   }

   internal enum LoggingOptionsKind : int
   {
      Default = 0,
      Exception = 1,
   }

   /// <summary>
   /// These are public const fields, so the C# compiler copies their values into every assembly
   /// that references them. Changing a value here has no effect on those assemblies until they are
   /// recompiled. Some values differ from the field names: Caching is "Cache" and Tracing is
   /// "Trace".
   /// </summary>
   public static class LoggingRoles
   {
      public const String Caching = "Cache";
      public const String Tracing = "Trace";
      public const String Audit = "Audit";
      public const String Meta = "Meta";
      public const String Custom = "Custom";
   }
}

namespace PostSharp.Patterns.Diagnostics.Backends.Console
{
   /// <summary>
   /// Each Level item is one above the matching LogLevel value. LevelTrace is 2 for Trace 1, and
   /// LevelCritical is 7 for Critical 6.
   /// </summary>
   public enum ConsoleThemeItem : int
   {
      None = 0,
      Text = 1,
      LevelTrace = 2,
      LevelDebug = 3,
      LevelInfo = 4,
      LevelWarning = 5,
      LevelError = 6,
      LevelCritical = 7,
      RecordKind = 8,
      MemberName = 9,
      TypeName = 10,
      This = 11,
      Exception = 12,
      ParameterType = 13,
      ParameterName = 14,
      ParameterValue = 15,
      ReturnItemName = 16,
      ReturnItemValue = 17,
      ReturnValue = 18,
      CustomParameterValue = 19,
      /// <summary>
      /// Obsolete alias that shares value 19 with CustomParameterValue. Because the two names are
      /// the same value, they compare equal and ToString may return either name. A switch also
      /// cannot have case labels for both.
      /// </summary>
      [EditorBrowsable( EditorBrowsableState.Never )]
      [Obsolete( "Use CustomParameterValue" )]
      CustomParameter = 19,
      SourceFile = 20,
      SourceLine = 21,
      ExecutionTime = 22,
      /// <summary>
      /// Obsolete alias of ExecutionTime with the same value 22; the same rules as the alias above
      /// apply.
      /// </summary>
      [EditorBrowsable( EditorBrowsableState.Never )]
      [Obsolete( "Renamed to ExecutionTime" )]
      Duration = 22,
      AwaitedContextId = 23,
      AwaitedType = 24,
      AwaitedMethod = 25,
      AsyncCallId = 26,
      /// <summary>
      /// Obsolete alias of AsyncCallId with the same value 26; the same rules as the aliases above
      /// apply.
      /// </summary>
      [EditorBrowsable( EditorBrowsableState.Never )]
      [Obsolete( "Renamed to AsyncCallId" )]
      ContextId = 26,
      Role = 27,
      Time = 28,
      OtherSemanticParameter = 29,
      Delimiter = 30,
   }

   /// <summary>
   /// Interface implemented by all console themes.
   /// </summary>
   public interface IConsoleTheme
   {
      /// <summary>
      /// Gets a value indicating whether the theme supports
      /// <a href="http://en.wikipedia.org/wiki/ANSI_escape_code#Colors">ANSI control codes</a>.
      /// </summary>
      bool SupportsAnsiCodes { get; }

      /// <summary>
      /// Gets a value indicating whether the theme supports styles of <see cref="F:PostSharp.Patterns.Diagnostics.Backends.Console.ConsoleThemeStyle.Item" />.
      /// </summary>
      bool SupportsThemeItems { get; }

      /// <summary>
      /// Returns the style for a given
      /// item.
      /// </summary>
      /// <param name="role">Logging role.</param>
      /// <param name="level">Logging level.</param>
      /// <param name="kind">Logging record kind.</param>
      /// <param name="item">A report item.</param>
      /// <returns>A style description.</returns>
      ConsoleThemeStyle GetStyle( string role, LogLevel level, LogRecordKind kind, ConsoleThemeItem item );
   }
}

namespace PostSharp.Patterns.Diagnostics.Contexts
{
   /// <summary>
   /// Describes the attributes of a callser of a logging method.
   /// </summary>
   [Flags]
   public enum CallerAttributes : int
   {
      /// <summary>
      /// No caller attributes.
      /// </summary>
      None = 0,
      /// <summary>
      /// The callee is method that follows the <a href="http://msdn.microsoft.com/en-us/library/vstudio/hh191443.aspx">task-asynchronous pattern</a>.
      /// </summary>
      IsAsync = 1,
   }

   [Constraints.InternalImplement( AttributeId = 4802544203857122223L )]
   public interface ICustomActivityLoggingContext : ILoggingContext, IDisposable
   {
      /// <summary>
      /// Gets the log level of the activity.
      /// </summary>
      LogActivityKind CustomActivityKind { get; }

      double StartTimestamp { get; }
   }

   /// <summary>
   /// Represents a logging context, i.e. an object that defines details on the execution
   /// frame that produced the log messages.
   /// </summary>
   [Constraints.InternalImplement( AttributeId = 627500532231569588L )]
   public interface ILoggingContext : IDisposable
   {
      /// <summary>
      /// Gets a boolean indicating whether the context is disposed.
      /// </summary>
      bool IsDisposed { get; }

      /// <summary>
      /// Gets the unique (for each thread and each context type) identifier of this particular logging context, or
      /// <c>null</c> if the context is not synthetic. Logging contexts that are not synthetic are not supposed
      /// to be garbage-collected (plus they have their dedicated logging record types).
      /// </summary>
      string SyntheticId { get; }

      int RecycleId { get; }

      bool IsAsync { get; }
      /// <summary>
      /// Invokes a delegate for each property (and formatted) of the current <see cref="T:PostSharp.Patterns.Diagnostics.Contexts.ILoggingContext" />.
      /// </summary>
      /// <param name="visitor">A delegate that will be executed for each property.</param>
      /// <param name="includeAncestors">Enumerates parent contexts as well.</param>
      void ForEachProperty( LoggingPropertyVisitor<object> visitor, bool includeAncestors = true );
      /// <summary>
      /// The state is passed by reference to every visitor call. A value-type accumulator can
      /// therefore collect results across all properties, including ancestors, without boxing or
      /// allocating a closure.
      /// </summary>
      void ForEachProperty<T>( LoggingPropertyVisitor<T> visitor, ref T state, bool includeAncestors = true );
   }

   public enum LoggingContextKind : int
   {
      /// <summary>
      /// Contexts that are created for each unique thread ID.
      /// </summary>
      Thread = 0,
      /// <summary>
      /// Methods or asynchronous methods.
      /// </summary>
      AsyncMethod = 1,
      /// <summary>
      /// Method context.
      /// </summary>
      SyncMethod = 2,
      /// <summary>
      /// Synchronous activities.
      /// </summary>
      SyncCustomActivity = 3,
      /// <summary>
      /// Asynchronous activities.
      /// </summary>
      AsyncCustomActivity = 4,
      /// <summary>
      /// Contexts that are not preserved between calls.
      /// </summary>
      Ephemeral = 5,
      /// <summary>
      /// Contexts of the <see cref="M:PostSharp.Patterns.Diagnostics.LoggingServices.LogSource.GetCurrentIteratorContent``1(PostSharp.Patterns.Diagnostics.Predicate{PostSharp.Patterns.Diagnostics.Contexts.ILoggingContext},PostSharp.Patterns.Diagnostics.Contexts.CallerAttributes)" /> method.
      /// </summary>
      Iterator = 6,
   }

   /// <summary>
   /// Method invoked by the <see cref="M:PostSharp.Patterns.Diagnostics.Contexts.ILoggingContext.ForEachProperty``1" /> method for each property.
   /// </summary>
   /// <param name="property">Property being visited.</param>
   /// <param name="value"> Property value.</param>
   /// <param name="state">State.</param>
   public delegate void LoggingPropertyVisitor<T>( LoggingProperty property, object value, ref T state );
}

namespace PostSharp.Patterns.Diagnostics.Custom
{
   /// <summary>
   /// Controls the way a custom log parameter value is logged.
   /// </summary>
   public enum CustomLogParameterMode : int
   {
      /// <summary>
      /// Default mode defined at the log record type level.
      /// </summary>
      Default = 0,
      /// <summary>
      /// Name/value pair.
      /// </summary>
      NameValuePair = 1,
      /// <summary>
      /// Hidden.
      /// </summary>
      Hidden = 2,
   }

   /// <summary>
   /// Specifies properties common to all types implementing the
   /// <see cref="T:PostSharp.Patterns.Diagnostics.ICustomLogRecord" /> interface.
   /// </summary>
   [Flags]
   public enum CustomLogRecordAttributes : int
   {
      /// <summary>
      /// No attribute.
      /// </summary>
      None = 0,
      /// <summary>
      /// Indicates that the <see cref="M:PostSharp.Patterns.Diagnostics.ICustomLogRecord.WriteActivityDescription(PostSharp.Patterns.Diagnostics.ILogRecordBuilder)" /> method of the type can be invoked.
      /// </summary>
      WriteActivityDescription = 1,
      /// <summary>
      /// Indicates that the <see cref="M:PostSharp.Patterns.Diagnostics.ICustomLogRecord.WriteActivityOutcome(PostSharp.Patterns.Diagnostics.ILogRecordBuilder)" /> method of the type can be invoked.
      /// </summary>
      WriteActivityOutcome = 2,
      /// <summary>
      /// Indicates that the <see cref="M:PostSharp.Patterns.Diagnostics.ICustomLogRecord.WriteActivityDescription(PostSharp.Patterns.Diagnostics.ILogRecordBuilder)" /> and <see cref="M:PostSharp.Patterns.Diagnostics.ICustomLogRecord.WriteActivityOutcome(PostSharp.Patterns.Diagnostics.ILogRecordBuilder)" />
      /// method of the type can be invoked.
      /// </summary>
      WriteActivityDescriptionAndOutcome = 3,
      /// <summary>
      /// Indicates that the <see cref="M:PostSharp.Patterns.Diagnostics.ICustomLogRecord.WriteMessage(PostSharp.Patterns.Diagnostics.ILogRecordBuilder)" /> method of the type can be invoked.
      /// </summary>
      WriteMessage = 4,
   }

   /// <summary>
   /// Not a flags enum: each value names exactly one item. By contrast, in
   /// CustomLogRecordAttributes, WriteActivityDescriptionAndOutcome (3) is the combination of 1 and
   /// 2.
   /// </summary>
   public enum CustomLogRecordItem : int
   {
      Message = 0,
      ActivityDescription = 1,
      ActivityOutcome = 2,
   }

   /// <summary>
   /// Interface implemented by an object that formats the messages received from an instance of the
   /// <see cref="T:PostSharp.Patterns.Diagnostics.ILogger" /> interface.
   /// </summary>
   /// <remarks>
   /// This interface is to be implemented by custom logging backends.
   /// </remarks>
   /// <seealso cref="T:PostSharp.Patterns.Diagnostics.ICustomLogRecord" />
   /// <seealso cref="T:PostSharp.Patterns.Diagnostics.ILogBackend" />
   public interface ICustomLogRecordBuilder : IDisposable
   {
      /// <summary>
      /// The in modifier passes the options by read-only reference. For a value type this avoids a
      /// copy on every call, and the callee cannot reassign the caller's variable.
      /// </summary>
      void BeginWriteItem( CustomLogRecordItem item, in CustomLogRecordTextOptions options );
      void EndWriteItem( CustomLogRecordItem item );
      /// <summary>
      /// The generic T lets value-type parameters reach the builder without boxing. The name and
      /// the options are passed by read-only reference.
      /// </summary>
      void WriteCustomParameter<T>( int index, in PostSharp.Patterns.Formatters.CharSpan parameterName, T value, in CustomLogParameterOptions options );
      void WriteCustomString( in PostSharp.Patterns.Formatters.CharSpan str );
      void SetException( Exception exception );
      void SetExecutionTime( double executionTime, bool isOvertime );
      void Complete();
   }

   public interface ILogActivityOptions
   {
      /// <summary>
      /// Gets or sets the log level for messages emitted by an activity.
      /// </summary>
      LogLevel ActivityLevel { get; }

      /// <summary>
      /// Gets a value indicating the level of the last message emitted by the activity in case of failure (i.e. when calling the
      /// <see cref="M:PostSharp.Patterns.Diagnostics.ILogActivity.SetFailed" /> method) without exception.
      /// </summary>
      LogLevel FailureLevel { get; }

      /// <summary>
      /// Gets a value indicating the level of the last message emitted by the activity in case of failure with exception (i.e. when calling the
      /// <see cref="M:PostSharp.Patterns.Diagnostics.ILogActivity.SetException(System.Exception)" /> method).
      /// </summary>
      LogLevel ExceptionLevel { get; }
   }

   /// <summary>
   /// Represents a logger, i.e. an object to which log messages or records can be sent and that accepts requests to handle these messages,
   /// e.g. by formatting them to a console or to a text file.
   /// </summary>
   /// <remarks>
   /// For most applications, the logger is not accessed directly (i.e. does not appear in the code), but instead messages
   /// are emitted by using concept-aware logging aspects such as <see cref="N:PostSharp.Patterns.Diagnostics" /> or
   /// <see cref="T:PostSharp.Patterns.Caching.Aspects.CacheAttribute" /> or directly using the <see cref="T:PostSharp.Patterns.Diagnostics.LogSource" />
   /// class.
   /// </remarks>
   /// <seealso cref="T:PostSharp.Patterns.Diagnostics.ILoggerFactory" />
   public interface ILogger2 : ILogger, ILoggerExceptionHandler
   {
      ILoggerFactory2 Factory { get; }

      IContextLocalLogger GetContextLocalLogger();

      PostSharp.Patterns.Diagnostics.Contexts.ILoggingContext CurrentContext { get; }
   }

	public interface ILoggerExceptionHandler
   {
      /// <summary>
      /// callerInfo is passed by reference, which avoids a copy when CallerInfo is a value type.
      /// The params array is allocated on every call that passes loose arguments.
      /// </summary>
      void OnInvalidUserCode( ref PostSharp.Patterns.Diagnostics.Contexts.CallerInfo callerInfo, string format, params object[] args );

      void OnInternalException( Exception exception );
   }

   public interface ILoggerFactory
   {
      ILogger GetLogger( string role, Type type );
   }

   /// <summary>
   /// Unlike ILoggerFactory.GetLogger, this GetLogger takes no role. A role enters only through
   /// ILoggerFactoryProvider.GetLoggerFactory.
   /// </summary>
   public interface ILoggerFactory2
   {
      ILogger2 GetLogger( Type type );
   }

   /// <summary>
   /// Interface to be implemented by all classes implementing the <see cref="T:PostSharp.Patterns.Diagnostics.ILoggerFactory"/>,
   /// exposed by the <see cref="T:PostSharp.Patterns.Diagnostics.LogSource" />.<see cref="P:PostSharp.Patterns.Diagnostics.LogSource.Backend" />.<see cref="P:PostSharp.Patterns.Diagnostics.ILogBackend.Factory" /> property.
   /// </summary>
   /// <remarks>
   /// <para>Custom backends can expose a custom implementation of the <see cref="T:PostSharp.Patterns.Diagnostics.ILoggerFactory" />
   /// interface which will in turn create custom loggers, i.e. new implementations of <see cref="T:PostSharp.Patterns.Diagnostics.ILogger" />.</para>
   /// </remarks>
   public interface ILoggerFactoryProvider
   {
      ILoggerFactory2 GetLoggerFactory( string role );
   }
}

namespace PostSharp.Patterns.Diagnostics.Custom.Messages
{
   /// <summary>
   /// A <em>message</em> represents an object that formats itself into a log record.
   /// </summary>
   public interface IMessage
   {
      void Write( ICustomLogRecordBuilder builder, CustomLogRecordItem kind );
   }
}

namespace PostSharp.Patterns.Diagnostics.RecordBuilders
{
   /// <summary>
   /// Indicates which semantic parameters are currently written.
   /// </summary>
   [Flags]
   public enum SemanticParameterKind : int
   {
      /// <summary>
      /// No semantic parameter.
      /// </summary>
      None = 0,
      /// <summary>
      /// Obsolete alias for the same bit (1) as RecordStatus. The two names cannot be told apart at
      /// run time.
      /// </summary>
      [EditorBrowsable( EditorBrowsableState.Never )]
      [Obsolete( "Use RecordStatus" )]
      RecordKind = 1,
      RecordStatus = 1,
      /// <summary>
      /// Name of the current method.
      /// </summary>
      MemberName = 2,
      /// <summary>
      /// Name of the current type.
      /// </summary>
      TypeName = 4,
      /// <summary>
      /// This (current instance) object.
      /// </summary>
      This = 8,
      /// <summary>
      /// Exception thrwon by the method.
      /// </summary>
      Exception = 16,
      /// <summary>
      /// Type of a method parameter.
      /// </summary>
      ParameterType = 32,
      /// <summary>
      /// Name of a method parameter.
      /// </summary>
      ParameterName = 64,
      /// <summary>
      /// Value of a method parameter.
      /// </summary>
      ParameterValue = 128,
      ReturnItemName = 256,
      ReturnValue = 512,
      ReturnItemValue = 1024,
      /// <summary>
      /// Obsolete alias for the same bit (2048) as CustomParameterValue.
      /// </summary>
      [EditorBrowsable( EditorBrowsableState.Never )]
      [Obsolete( "Use CustomParameterValue" )]
      CustomParameter = 2048,
      /// <summary>
      /// Custom value.
      /// </summary>
      CustomParameterValue = 2048,
      /// <summary>
      /// Source file.
      /// </summary>
      SourceFile = 4096,
      /// <summary>
      /// Line in the source file.
      /// </summary>
      SourceLine = 8192,
      /// <summary>
      /// Obsolete alias for the same bit (16384) as ExecutionTime.
      /// </summary>
      [EditorBrowsable( EditorBrowsableState.Never )]
      [Obsolete( "Renamed to ExecutionTime." )]
      Duration = 16384,
      /// <summary>
      /// Execution time of a method or activity.
      /// </summary>
      ExecutionTime = 16384,
      /// <summary>
      /// Logging context Id of the current method or activity.
      /// </summary>
      AwaitedContextId = 32768,
      /// <summary>
      /// Awaited type name.
      /// </summary>
      AwaitedType = 65536,
      /// <summary>
      /// Name of the awaited method.
      /// </summary>
      AwaitedMethod = 131072,
      /// <summary>
      /// Obsolete alias for the same bit (262144) as AsyncCallId.
      /// </summary>
      [EditorBrowsable( EditorBrowsableState.Never )]
      [Obsolete( "Renamed to AsyncCallId" )]
      ContextId = 262144,
      /// <summary>
      /// Logging context Id of the caller of the current method or activity.
      /// </summary>
      AsyncCallId = 262144,
      /// <summary>
      /// Obsolete alias for the same bit (524288) as ExecutionTimeThreshold.
      /// </summary>
      [EditorBrowsable( EditorBrowsableState.Never )]
      [Obsolete( "Renamed to ExecutionTimeThreshold" )]
      DurationThreshold = 524288,
      ExecutionTimeThreshold = 524288,
      /// <summary>
      /// Name of a property of a custom activity.
      /// </summary>
      PropertyName = 1048576,
      /// <summary>
      /// Value of a property of a custom activity.
      /// </summary>
      PropertyValue = 2097152,
      /// <summary>
      /// Message.
      /// </summary>
      MessageName = 4194304,
      /// <summary>
      /// Outcome of a custom activity.
      /// </summary>
      ActivityOutcome = 8388608,
      /// <summary>
      /// Name of a custom activity.
      /// </summary>
      ActivityName = 16777216,
      /// <summary>
      /// Any semantic parameter.
      /// </summary>
      All = 16777215,
   }

   /// <summary>
   /// Some string values differ from their field names: ParameterValue is "Arg" and
   /// OutParameterValue is "OutArg". Code that matches on the text has to use the value, not the
   /// field name.
   /// </summary>
   internal static class SemanticParameterNames
   {
      public const String RecordStatus = "RecordStatus";
      public const String MemberName = "MemberName";
      public const String TypeName = "TypeName";
      public const String This = "This";
      public const String Exception = "Exception";
      public const String ParameterType = "ParameterType";
      public const String ParameterName = "ParameterName";
      public const String ParameterValue = "Arg";
      public const String OutParameterType = "OutParameterType";
      public const String OutParameterName = "OutParameterName";
      public const String OutParameterValue = "OutArg";
      public const String ReturnItemName = "ReturnItemName";
      public const String ReturnValue = "ReturnValue";
      public const String SourceFile = "SourceFile";
      public const String SourceLine = "SourceLine";
      public const String ExecutionTime = "ExecutionTime";
      public const String AwaitedContextId = "AwaitedContextId";
      public const String AwaitedType = "AwaitedType";
      public const String AwaitedMethod = "AwaitedMethod";
      public const String AsyncCallId = "AsyncCallId";
      public const String ExecutionTimeThreshold = "ExecutionTimeThreshold";
      public const String PropertyName = "PropertyName";
      public const String MessageName = "MessageName";
      public const String ActivityOutcome = "ActivityOutcome";
      public const String ActivityName = "ActivityName";
      /// <summary>
      /// The three prefixes are distinct single characters, so the first character of a name is
      /// enough to tell them apart. "$" is used for return items, "@" for parameters and "#" for
      /// properties.
      /// </summary>
      public const String ReturnItemPrefix = "$";
      public const String ParameterPrefix = "@";
      public const String PropertyPrefix = "#";
   }
}

namespace PostSharp.Patterns.Diagnostics.ThreadingInstrumentation
{
   public enum TaskInfoKind : int
   {
      Method = 0,
      CorrelatedContext = 1,
      WhenAny = 2,
      WhenAll = 3,
   }
}

namespace PostSharp.Patterns.DynamicAdvising
{
   /// <summary>
   /// Gaps of ten between the values leave room for new orders in between without renumbering.
   /// Recordable is the only negative value, so it compares below all the others.
   /// </summary>
   public static class DynamicAdviceOrder
   {
      public const int Aggregatable = 10;
      public const int Disposable = 20;
      public const int Threading = 30;
      public const int Recordable = -10;
   }

   /// <summary>
   /// Represents an action that should be performed with the specified synchronization level
   /// and <see cref="T:PostSharp.Patterns.Model.ObjectAccessLevel" />.
   /// </summary>
   /// <typeparam name="TResult">Return type.</typeparam>
   public interface IAction<TResult>
   {
      TResult Execute();
   }

   public interface IDynamicAdvice : IDynamicInterfaceImplementation
   {
      T QueryInterface<T>() 
			where T : class;

      int Order { get; }

      /// <summary>
      /// Dispose is declared as a plain method rather than inherited from IDisposable. An
      /// IDynamicAdvice therefore cannot be the subject of a using statement.
      /// </summary>
      void Dispose();

      Type Identity { get; }

      void Initialize( IQueryInterface parent, AdviceEnumerator<IDynamicAdvice> nextAdvice );
   }

   public interface IDynamicInterfaceImplementation
   {
      object AdvisedObject { get; }
   }

   public interface IDynamicallyAdvisable : IQueryInterface
   {
      bool Advise( Type type, Func<IQueryInterface, IDynamicAdvice> createAdvice );

      bool Unadvise( Type type );

      T QueryAdvice<T>()
			where T : class;
   }

   /// <summary>
   /// The action is constrained to a struct and passed by ref, so Execute runs on the caller's own
   /// instance. There is no boxing, and any field the action changes is visible to the caller after
   /// Invoke returns.
   /// </summary>
   public interface IExecuteActionDynamicAdvice : IDynamicAdvice, IDynamicInterfaceImplementation
   {
      TResult Invoke<TResult, TAction>( PostSharp.Patterns.Model.ObjectAccessLevel objectAccessLevel, AdviceEnumerator<IExecuteActionDynamicAdvice> nextAdvice, ref TAction action )
         where TAction : struct, IAction<TResult>;
   }

   public interface IQueryInterface
   {
      T QueryInterface<T>()
			where T : class;
   }
}

namespace PostSharp.Patterns.Formatters
{
   /// <summary>
   /// Each attribute is a single bit, so a formatter may report several at once. For example,
   /// Normal | Default = 9.
   /// </summary>
   [Flags]
   public enum FormatterAttributes : int
   {
      /// <summary>
      /// No attributes.
      /// </summary>
      None = 0,
      /// <summary>
      /// The <see cref="T:PostSharp.Patterns.Formatters.IFormatter`1" /> is suitable for formatting any value (but also for more particular values), and
      /// can return the formatted value asynchronously.
      /// </summary>
      Normal = 1,
      /// <summary>
      /// The <see cref="T:PostSharp.Patterns.Formatters.IFormatter`1" /> is suitable for formatting any value (but also for more particular values) and
      /// includes an inlined implementation of the <see cref="T:PostSharp.Patterns.Formatters.IFormatter" /> interface.
      /// </summary>
      Dynamic = 2,
      /// <summary>
      /// The <see cref="T:PostSharp.Patterns.Formatters.IFormatter`1" /> is suitable for formatting more particular values types, and can return
      /// the formatted value asynchronously.
      /// </summary>
      Converter = 4,
      /// <summary>
      /// The <see cref="T:PostSharp.Patterns.Formatters.IFormatter`1" /> is suitable as a default formatting mechanism when no other formatter is specified.
      /// </summary>
      Default = 8,
   }

   [Flags]
   [ExplicitCrossPackageInternal]
   internal enum FormattingOptions : int
   {
      Default = 0,
      Unquoted = 1,
   }

   /// <summary>
   /// Represents an object that can be formatted by a custom formatter.
   /// </summary>
   public interface IFormattable
   {
      /// <summary>
      /// Formats the current instance into a <see cref="T:System.Text.StringBuilder" />.
      /// </summary>
      /// <param name="stringBuilder">A <see cref="T:System.Text.StringBuilder" /> to which the object should be formatted.</param>
      /// <param name="role">An instance of the <see cref="T:PostSharp.Patterns.Formatters.FormattingRole" /> enumeration indicating
      /// the role of the string being formatted.</param>
      void Format( UnsafeStringBuilder stringBuilder, FormattingRole role );
   }

   /// <summary>
   /// Represents a generic formatter, i.e. an object that can format any value.
   /// </summary>
   public interface IFormatter
   {
      /// <summary>
      /// Gets the formatter attributes.
      /// </summary>
      FormatterAttributes Attributes { get; }

      /// <summary>
      /// Finish formatting of the given value into the specified <see cref="T:System.Text.StringBuilder" />.
      /// </summary>
      /// <param name="stringBuilder">A <see cref="T:System.Text.StringBuilder" /> to which the structure should be formatted. Cannot be <c>null</c>.</param>
      /// <param name="value">A value. Cannot be <c>null</c>.</param>
      void Write( UnsafeStringBuilder stringBuilder, object value );
   }

   /// <summary>
   /// Represents a type descriptor that knows how to format instances of type <typeparamref name="T" />.
   /// </summary>
   /// <typeparam name="T">Type parameter.</typeparam>
   /// <seealso cref="T:PostSharp.Patterns.Formatters.IFormatter" />
   /// <seealso cref="T:PostSharp.Patterns.Formatters.IFormattable" />
   /// <seealso cref="T:PostSharp.Patterns.Formatters.StringFormatter`1" />
   public interface IFormatter<in T> : IFormatter
   {
      /// <summary>
      /// Finish formatting of the given structure into the specified <see cref="T:System.Text.StringBuilder" />.
      /// </summary>
      /// <param name="stringBuilder">A <see cref="T:System.Text.StringBuilder" /> to which the value should be formatted. Cannot be <c>null</c>.</param>
      /// <param name="value">A value.</param>
      void Write( UnsafeStringBuilder stringBuilder, T value );
   }

   internal interface IOptionAwareFormatter : IFormatter
   {
      IOptionAwareFormatter WithOptions( FormattingOptions options );
   }
}

namespace PostSharp.Patterns.Model
{
   /// <summary>
   /// Returning false makes VisitChildren report an incomplete visit by returning false itself.
   /// </summary>
   public delegate bool ChildVisitor( object child, ChildInfo childInfo, object state );

   /// <summary>
   /// The options are bits and can be combined. For example, IncludeParentSurrogates |
   /// AcquireUpgradableReaderAccess = 5.
   /// </summary>
   [Flags]
   public enum ChildVisitorOptions : int
   {
      None = 0,
      /// <summary>
      /// Use the views exposed by the <see cref="M:PostSharp.Patterns.Model.AggregatableExtensions.GetClosestParentSurrogate(System.Object)" /> method instead of raw <see cref="P:PostSharp.Patterns.Model.IAggregatable.Parent" />.
      /// </summary>
      IncludeParentSurrogates = 1,
      ExcludeIndirectChildren = 2,
      AcquireUpgradableReaderAccess = 4,
   }

   public delegate DescendantVisitorStatus DescendantVisitor( object descendant, ChildInfo childInfo, object state );

   /// <summary>
   /// Returned by the <see cref="T:PostSharp.Patterns.Model.DescendantVisitor" /> delegate.
   /// </summary>
   public enum DescendantVisitorStatus : int
   {
      /// <summary>
      /// Tells the infrastructure to use the action specified when
      /// calling the <see cref="M:PostSharp.Patterns.Model.AggregatableExtensions.VisitDescendants(System.Object,PostSharp.Patterns.Model.DescendantVisitor,PostSharp.Patterns.Model.ChildVisitorOptions,System.Boolean,System.Boolean,System.Object)" /> method, as well as for following method parameters.
      /// </summary>
      Default = 0,
      /// <summary>
      /// Stop the traversal.
      /// </summary>
      Stop = 1,
      /// <summary>
      /// Continue with this node, then delve down the tree.
      /// </summary>
      ContinueWithChildren = 2,
      /// <summary>
      /// Continue with this node, then continue over the same level of the tree.
      /// </summary>
      ContinueWithSiblings = 3,
   }

   /// <summary>
   /// Represents an object that can be part of an aggregation hierarchy (i.e. that can have one and only one parent
   /// and zero, one or more children).
   /// </summary>
   public interface IAggregatable
   {
      /// <summary>
      /// Gets the current value of the parent property.
      /// </summary>
      object Parent { get; }

      /// <summary>
      /// Occurs when the parent property is changed. Note that this event is raised after the parent property is changed,
      /// but before <see cref="E:PostSharp.Patterns.Model.IAggregatable.AncestorChanged" /> is raised.
      /// </summary>
      /// <remarks>
      /// <para>The handler can call <see cref="P:PostSharp.Patterns.Model.IAggregatable.Parent" /> to get the new parent value or
      /// <see cref="P:PostSharp.Patterns.Model.IAggregatable.ParentRelationship" /> to get it's relation relative to the child (i.e. whether
      /// the parent has a reference, owns this instance directly as a child of is only indirectly owning it).</para>
      /// </remarks>
      event EventHandler ParentChanged;

      /// <summary>
      /// Occurs when the set of ancestors of the current object changes. A change includes an addition or removal of an ancestor,
      /// or any attribute of the aggregation, such as relationship.
      /// </summary>
      event EventHandler<AncestorChangedEventArgs> AncestorChanged;

      /// <summary>
      /// Gets the relationship between the current <see cref="T:PostSharp.Patterns.Model.IAggregatable" /> and its parent.
      /// </summary>
      RelationshipKind ParentRelationship { get; }

      /// <summary>
      /// Visit the children of the current instance through the specified visitor delegate, applying a set
      /// of options.
      /// </summary>
      /// <param name="visitor">A delegate that will receive the children.</param>
      /// <param name="options">A set of <see cref="T:PostSharp.Patterns.Model.ChildVisitorOptions" /> describing how visiting should be performed.</param>
      /// <param name="state">An arbitrary state object that is passed to the children visitor delegate but not used by the <see cref="T:PostSharp.Patterns.Model.IAggregatable" />
      /// instance.</param>
      /// <returns><c>true</c> if the visit wass complete, or
      /// <c>false</c> if the visit was left incomplete because the delegate returned <c>false</c> at least once.</returns>
      bool VisitChildren( ChildVisitor visitor, ChildVisitorOptions options = ChildVisitorOptions.None, object state = null );
   }

   [System.Diagnostics.CodeAnalysis.SuppressMessage( "Microsoft.Naming", "CA1711" )]
   public interface IAggregatableCollection : IAttachable, IAggregatable
   {
      /// <summary>
      /// Gets the relationship between the current collection and its items.
      /// </summary>
      RelationshipKind ItemsRelationship { get; }
   }

   public interface IAggregatableDependentAdvice<T> : PostSharp.Patterns.DynamicAdvising.IDynamicAdvice, PostSharp.Patterns.DynamicAdvising.IDynamicInterfaceImplementation
   {
      void OnChildAttached( T child, PostSharp.Patterns.DynamicAdvising.AdviceEnumerator<IAggregatableDependentAdvice<T>> nextAdvices );

      void OnChildDetached( T child, PostSharp.Patterns.DynamicAdvising.AdviceEnumerator<IAggregatableDependentAdvice<T>> nextAdvices );

      void OnParentChanged( PostSharp.Patterns.DynamicAdvising.AdviceEnumerator<IAggregatableDependentAdvice<T>> nextAdvices );
   }

   internal interface IAggregatableEventRaiser
   {
      void OnAncestorChanged( AncestorChangedEventArgs args );

      void OnParentChanged();

      void OnChildAttached( object child, ChildInfo childInfo );

      void OnChildDetached( object child, ChildInfo childInfo );
   }

   /// <summary>
   /// Every method takes an explicit state object, because the implementer keeps no per-instance
   /// data. As described for IAttacher, that state lives in the aggregatable object itself.
   /// </summary>
   internal interface IAggregatableImpl : IAttacher
   {
      RelationshipKind GetParentRelationship( object state );

      object GetParent( object state );

      void AddParentChangedHandler( object state, EventHandler onParentChanged );

      void RemoveParentChangedHandler( object state, EventHandler onParentChanged );

      void AddAncestorChangeHandler( object state, EventHandler<AncestorChangedEventArgs> onAncestorChanged );

      void RemoveAncestorChangeHandler( object state, EventHandler<AncestorChangedEventArgs> onAncestorChanged );

      object OnAdding( object state, object item, ChildInfo childInfo );

      object OnRemoving( object state, object item, ChildInfo childInfo );

      bool AttachToParent( object state, AttacherInstance attacher, RelationshipInfo relationship );

      bool DetachFromParent( object state );
   }

   /// <summary>
   /// Represents an object that can be attached to a hierarchy.
   /// </summary>
   public interface IAttachable : IAggregatable
   {
      bool AttachToParent( RelationshipInfo relationshipInfo, IAttacher attacher, object attacherState );

      bool DetachFromParent();

      void OnDeserialization( object caller );
   }

   /// <summary>
   /// An attacher implemented different attachment methods. In addition, the
   /// attacher is itself stateless and the state is stored in the attacheable
   /// object.
   /// </summary>
   public interface IAttacher
   {
      object GetNode( object state );

      void OnChildAttached( object state, object parent, object child, ChildInfo childInfo );

      void OnChildDetached( object state, object parent, object child, ChildInfo childInfo );

      object AttachChild( object state, object child, ChildInfo childInfo );

      object DetachChild( object state, object child, ChildInfo childInfo );
   }

   [ExplicitCrossPackageInternal]
   internal interface INotifyPropertyChangedController
   {
      INotifyPropertyChanged Instance { get; }

      void StorePropertyChanging( string propertyName );

      void RaisePropertyChanging( string propertyName );

      void RaiseChildPropertyChanging( PropertyPath propertyPath, bool tailChangingToNotInstrumented );

      void StorePropertyChanged( string propertyName );

      void RaisePropertyChanged( string propertyName );

      void RaiseChildPropertyChanged( PropertyPath propertyPath, bool tailChangedToNotInstrumented );
   }

   /// <summary>
   /// These values are distinct codes, not ranks: UpgradeableRead is 4 while Write is 3. Comparing
   /// two levels numerically does not order them by the access they grant. None (0) is what
   /// default(ObjectAccessLevel) yields.
   /// </summary>
   public enum ObjectAccessLevel : int
   {
      None = 0,
      Unknown = 1,
      Read = 2,
      Write = 3,
      UpgradeableRead = 4,
      Unchecked = 5,
      Yield = 6,
      Inherit = 7,
   }

   [Flags]
   internal enum PropertyPathPrefixTreeFlags : int
   {
      CurrentNodePresent = 1,
      FirstNodePresent = 2,
      SecondNodePresent = 4,
   }

   /// <summary>
   /// Aggregation relationship kind.
   /// </summary>
   /// <remarks>
   /// A relationship indicates wether this node owns directly or indirectly its parent, and what is the weight
   /// of this ownership. One of the applications of the relationship is the invocation of the <see cref="M:PostSharp.Post.Dispose(System.Object)" />
   /// method.
   /// </remarks>
   [SuppressMessage( "Microsoft.Design", "CA1028:EnumStorageShouldBeInt32" )]
   [SuppressMessage( "Microsoft.Naming", "CA1714:FlagsEnumsShouldHavePluralNames" )]
   [Flags]
   public enum RelationshipKind : short
   {
      /// <summary>
      /// The storage type is short, so every flag must fit in 16 bits. Bit 15 (0x8000) is the sign
      /// bit and would make the stored value negative. The largest flag at present is Parent (16).
      /// </summary>
      None = 0,
      /// <summary>
      /// A default relationship. On a parent, represents the default relationship to children. On a child, represents the default
      /// relationship to the parent.
      /// </summary>
      Default = 1,
      /// <summary>
      /// A child relationship is a strong, aggregation-type (whole-part) relationship.
      /// </summary>
      Child = 2,
      /// <summary>
      /// On reference is a weak relationship.
      /// </summary>
      Reference = 4,
      /// <summary>
      /// A parent surrogate is the effective parent of a node but this parent is not owning the node.
      /// </summary>
      ParentSurrogate = 8,
      /// <summary>
      /// ChildOrParentSurrogate below is 10, that is Child (2) | ParentSurrogate (8). A test such
      /// as (kind &amp; ChildOrParentSurrogate) != 0 matches either of the two.
      /// </summary>
      Parent = 16,
      /// <summary>
      /// Children and parent surrogates.
      /// </summary>
      ChildOrParentSurrogate = 10,
   }

   /// <summary>
   /// Default and AlwaysWeak share the value 0. An unset field or default(WeakEventStrategy)
   /// therefore means AlwaysWeak, and the two names cannot be told apart at run time.
   /// </summary>
   public enum WeakEventStrategy : int
   {
      Default = 0,
      AlwaysWeak = 0,
      AlwaysStrong = 1,
   }
}

namespace PostSharp.Patterns.Model.Advices
{
   /// <summary>
   /// This is a mutable struct with public fields. Assigning it copies all three fields, and
   /// changes made to a copy do not reach the original.
   /// </summary>
   internal struct AggregatableAdvicePayload
   {
      public RelationshipInfo RelationshipInfo;

      public IAggregatableImpl AggregatableImpl;

      public object AggregatableImplementorState;
   }

}

namespace PostSharp.Patterns.Model.NotifyPropertyChanged.DependencyAnalysis
{
   internal interface ILocationRecordStoreFactory<T>
      where T : LocationRecord
   {
      T Create( 
         Type genericTypeInstance, 
         string locationName, 
         PostSharp.Reflection.DeclarationIdentifier declarationIdentifier, 
         Type locationType, 
         Type declaringType, 
         PostSharp.Aspects.ILocationBinding locationBinding );
   }

   /// <summary>
   /// Interface defining a nestable context. A nestable context is pushed when an operation is performed on a
   /// model object, and popped when the operation complewtes. This makes it possible to implement events that
   /// are completed with the completion of a nested operation.
   /// </summary>
   /// <remarks>
   /// Nestable contexts are implemented for two operations: property access (for property change tracking) and
   /// transactions.
   /// </remarks>
   internal interface INestableContext
   {
      /// <summary>
      /// Contexts are pushed when an operation on a model object starts and popped when it
      /// completes. Each Push has to be balanced by a Pop, otherwise Current keeps pointing at an
      /// operation that has already finished.
      /// </summary>
      void Push( NestableContextInfo context );

      NestableContextInfo Pop();

      NestableContextInfo Current { get; }
   }
}

namespace PostSharp.Patterns.Recording
{
   [PostSharp.Extensibility.HasInherited( new long[] { } )]
   public interface IRecordable
   {
      [RecordingScopeAttribute( RecordingScopeOption.Skip, AttributeId = -5178615500836878423L, AttributePriority = 536870912 )]
      [PostSharp.Extensibility.HasInherited( new long[] { } )]
      bool HasRecorder( bool autoAttach );

      Recorder Recorder
      {
         [RecordingScopeAttribute( RecordingScopeOption.Skip, AttributeId = -5178615501919268906L, AttributePriority = 536870912 )]
         [PostSharp.Extensibility.HasInherited( new long[] { } )]
         get;
         [RecordingScopeAttribute( RecordingScopeOption.Skip, AttributeId = -5178615503781365273L, AttributePriority = 536870912 )]
         [PostSharp.Extensibility.HasInherited( new long[] { } )]
         set;
      }
   }

   public interface IRecordableCallback
   {
      void OnReplaying( ReplayKind kind, ReplayContext context );

      void OnReplayed( ReplayKind kind, ReplayContext context );
   }

   /// <summary>
   /// The values are implicit: None is 0, Mergeable 1 and Commutative 2. default(MergeStatus) is
   /// None, and this is not a flags enum.
   /// </summary>
   public enum MergeStatus
   {
      /// <summary>
      /// The operation cannot be merged.
      /// </summary>
      None,
      /// <summary>
      /// The operation instance can be replayed on multiple objects.
      /// </summary>
      Mergeable,
      Commutative,
   }

   /// <summary>
   /// The flags warning is suppressed because the values are sequential codes, not bits, and must
   /// not be combined. Other sits at 65536, which leaves 22 to 65535 free for new kinds without
   /// moving it.
   /// </summary>
   [SuppressMessage( "Microsoft.Design", "CA1027:MarkEnumsWithFlags" )]
   public enum OperationKind
   {
      AttachRecorderToObject = 0,
      ClearCollection = 1,
      Composite = 2,
      DetachRecorderFromObject = 3,
      Field = 4,
      InsertCollectionItem = 5,
      RemoveCollectionItem = 6,
      SetCollectionItem = 7,
      MoveCollectionItem = 8,
      InsertCollectionRange = 9,
      RemoveCollectionRange = 10,
      RestorePoint = 11,
      Method = 12,
      Named = 13,
      InsertDictionaryItem = 14,
      RemoveDictionaryItem = 15,
      SetDictionaryItem = 16,
      ClearDictionary = 17,
      InsertSetItem = 18,
      RemoveSetItem = 19,
      ClearSet = 20,
      ChangeManySetItems = 21,
      Other = 65536,
   }

   [Flags]
   internal enum RecordableOptions
   {
      Default = 0,
      AutoRecord = 1,
   }

   public enum RecordingScopeOption : int
   {
      Default = 0,
      Skip = 1,
      Atomic = 2,
   }

   /// <summary>
   /// The values are implicit, so Undo is 0 and default(ReplayKind) is Undo.
   /// </summary>
   public enum ReplayKind
   {
      Undo,
      Redo,
   }

   /// <summary>
   /// DetachTracker is 1 and Unadvise is 4; value 2 is not assigned to any option.
   /// </summary>
   [Flags]
   internal enum UntrackOptions
   {
      None = 0,
      DetachTracker = 1,
      Unadvise = 4,
   }
}

namespace PostSharp.Patterns.Recording.Operations
{
   public interface ICollectionOperation : IOperationDescriptor
   {
      ICollection Collection { get; }

      int NewIndex { get; }

      int OldIndex { get; }

      object NewItem { get; }

      object OldItem { get; }
   }

   public interface IDictionaryOperation : IOperationDescriptor
   {
      IDictionary Dictionary { get; }

      object Key { get; }

      object NewValue { get; }

      object OldValue { get; }
   }

   /// <summary>
   /// Describes a <see cref="F:PostSharp.Patterns.Recording.OperationKind.Field" /> operation.
   /// </summary>
   public interface IFieldOperation
   {
      object Target { get; }

      object OldValue { get; }

      object NewValue { get; }

      PostSharp.Reflection.LocationInfo Location { get; }
   }

   public interface IHashSetOperation : IOperationDescriptor
   {
      ICollection HashSet { get; }

      object NewItem { get; }

      object OldItem { get; }
   }

   public interface IOperationDescriptor
   {
      OperationKind OperationKind { get; }
   }
}

namespace PostSharp.Patterns.Threading
{
	public interface IActor : IDispatcherObject, IThreadAware
	{
		IActorDispatcher Dispatcher { get; }
	}

	public interface IActorController : IConcurrencyController, IDispatcherObject
	{
		IActorDispatcher Dispatcher { get; }
	}

	public interface IActorDispatcher : IDispatcher
	{
		void Initialize();
	}

	[Constraints.InternalImplement( AttributeId = 627500530069777136L )]
	public interface IConcurrencyController
	{
		bool IsSharable { get; }

		bool IsReadOnly { get; }

		/// <summary>
		/// The token is passed by reference, so the controller can update the caller's variable in
		/// place rather than return a new token.
		/// </summary>
		void AcquireAccess( PostSharp.Patterns.Model.ObjectAccessLevel objectAccessLevel, ref ConcurrentAccessToken concurrencyAccessToken );

		ConcurrentAccessAwaiter AcquireAccessAsync( PostSharp.Patterns.Model.ObjectAccessLevel objectAccessLevel );

		bool CheckAccess( PostSharp.Patterns.Model.ObjectAccessLevel objectAccessLevel );

		void RequireAccess( PostSharp.Patterns.Model.ObjectAccessLevel objectAccessLevel );

		ThreadingModel ThreadingModel { get; }
	}

	[ExplicitCrossPackageInternal]
	internal interface IConcurrencyControllerDiagnostics
	{
		long Acquisitions { get; }

		event EventHandler Waiting;

		long Waits { get; }

		long WaitingTicks { get; }

		long Awaits { get; }

		long AwaitingTicks { get; }
	}

	internal interface IConcurrencyControllerFactory
	{
		IConcurrencyController CreateController();
	}

	[ExplicitCrossPackageInternal]
	internal interface IConcurrencyControllerStrategy
	{
		void Resume( ref ConcurrentAccessToken token );

		void Suspend( ref ConcurrentAccessToken token );

		void Release( ref ConcurrentAccessToken token );

		ConcurrentAccessAwaiter ResumeAsync( ConcurrentAccessToken token );

		ConcurrentAccessAwaiter SuspendAsync( ConcurrentAccessToken token );

		ConcurrentAccessAwaiter ReleaseAsync( ConcurrentAccessToken token );
	}

	/// <summary>
	/// Invoke and BeginInvoke take the same SendOrPostCallback and state pair as
	/// SynchronizationContext.Send and Post. A SynchronizationContext-based implementation can pass
	/// both arguments straight through.
	/// </summary>
	public interface IDispatcher
	{
		bool CheckAccess();

		void Invoke( SendOrPostCallback action, object state );

		void BeginInvoke( SendOrPostCallback action, object state );

		bool IsInvokeSupported { get; }

		SynchronizationContext SynchronizationContext { get; }
	}
}
