using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using PostSharp.Extensibility;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Diagnostics.Backends;
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Diagnostics.Custom;
using PostSharp.Patterns.Diagnostics.Formatters;
using PostSharp.Patterns.Diagnostics.RecordBuilders;
using PostSharp.Patterns.Diagnostics.Extensibility;
using PostSharp.Patterns.Utilities;
using System.Diagnostics;
using PostSharp.Patterns.Formatters;
using LevelPair = System.Tuple<PostSharp.Patterns.Diagnostics.LogLevel, PostSharp.Patterns.Diagnostics.LogLevel?>;
using System.Linq;
using System.ComponentModel;

namespace PostSharp.Patterns.Diagnostics
{
  /// <summary>
  /// Stores the verbosity for a given execution context (thread).
  /// Each thread has its own context, which is enabled using the <see cref="LoggingVerbosityConfiguration.Use"/> method.
  /// </summary>
  /// <seealso cref="LoggingContextLocalConfiguration"/>
  /// <seealso cref="LoggingContextLocalConfigurationScope"/>
  /// <seealso cref="LoggingVerbosityConfiguration"/>
  public partial class LoggingContextLocalConfiguration
  {
    [Required] private LoggingVerbosityConfiguration verbosity;

    /// <summary>
    /// Gets the logging verbosity.
    /// </summary>
    public LoggingVerbosityConfiguration Verbosity
    {
      get { return this.verbosity; }
      set
      {
        if (this.IsReadOnly)
          {
            throw new InvalidOperationException("The object is read-only.");
          }

        this.verbosity = value;
      }
    }

    /// <summary>
    /// Gets a value indicating whether the current object is read-only.
    /// </summary>
    public bool IsReadOnly { get; private set; }

    /// <summary>
    /// Freezes the current object and its nested objects.
    /// </summary>
    protected internal virtual void Freeze()
    {
      this.IsReadOnly = true;
      this.Verbosity.Freeze();
    }

    /// <summary>
    /// Creates a copy of the current object.
    /// </summary>
    /// <returns>Copy of the current object.</returns>
    public virtual LoggingContextLocalConfiguration Clone()
    {
      return (LoggingContextLocalConfiguration)this.MemberwiseClone();
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="LoggingContextLocalConfiguration"/> object.
    /// </summary>
    /// <param name="verbosityConfiguration">The <see cref="LoggingVerbosityConfiguration" />.</param>
    protected internal LoggingContextLocalConfiguration([Required] LoggingVerbosityConfiguration verbosityConfiguration)
    {
      this.Verbosity = verbosityConfiguration;
    }

  }

  /// <summary>
  /// A disposable object returned by <see cref="LoggingVerbosityConfiguration.Use"/>, which
  /// provides a convenient way to ensure that the context-local logging configuration is restored even if an exception is thrown.
  /// </summary>
  /// <seealso cref="LoggingContextLocalConfiguration"/>
  /// <seealso cref="LoggingContextLocalConfigurationScope"/>
  /// <seealso cref="LoggingVerbosityConfiguration"/>
  public partial struct LoggingContextLocalConfigurationScope : IDisposable
  {
    private LoggingBackend? backend;
    private readonly LoggingContextLocalConfiguration? oldContext;

    internal LoggingContextLocalConfigurationScope( LoggingBackend? backend, LoggingContextLocalConfiguration? oldContext )
    {
      this.backend = backend;
      this.oldContext = oldContext;
    }

    /// <summary>
    /// Restores the logging level configuration to the value at the time this object was created.
    /// </summary>
    public void Dispose()
    {
      if ( this.backend is not null )
      {
        var threadContext = this.backend.GetThreadContext();

        // Access the context to make sure it has been created under the new level, so we don't create many times.
        _ = threadContext.CurrentContextConfiguration;
        threadContext.CurrentContextConfiguration = this.oldContext;

        this.backend = null;
      }
    }
  }

  /// <summary>
  /// Holds information about an exception that has occurred while recording a log record.
  /// </summary>
  public sealed class LoggingExceptionInfo
  {
    internal LoggingExceptionInfo( Exception exception, LoggingNamespaceSource? source, LoggingBackend? backend )
    {
      this.Exception = exception;
      this.Source = source;
      this.Backend = backend;
    }

    /// <summary>
    /// Gets the <see cref="LoggingBackend"/> that has raised the exception.
    /// </summary>
    public LoggingBackend? Backend { get; }

    /// <summary>
    /// Gets the <see cref="LoggingNamespaceSource"/> that has raised the exception.
    /// </summary>
    public LoggingNamespaceSource? Source { get; }

    /// <summary>
    /// Gets the exception that was raised.
    /// </summary>
    public Exception Exception { get; }
  }

  /// <summary>
  /// Central initialization and configuration class for logging.
  /// </summary>
  public class LoggingServices
  {
    internal static void ResetNextGlobalId()
    {
      nextGlobalId = 0L;
    }
    internal static long GetNextGlobalId()
    {
      return Interlocked.Increment( ref nextGlobalId );
    }

    private static LoggingBackend defaultBackend = Backends.Null.NullLoggingBackend.Instance;
    private static readonly Stopwatch stopwatch;
    private static readonly double tickMultiplier;
    private static long nextGlobalId;
    private static DateTime? runtimeLicenseExpirationDate;

    /// <summary>
    /// Gets or sets the default <see cref="LoggingBackend"/> used when unspecified.
    /// </summary>
    public static LoggingBackend DefaultBackend
    {
      get { return defaultBackend!; }
      set
      {
        // Do not allow to set a default logging backend if the license is expired.
        defaultBackend = value == null || IsRuntimeLicenseExpired ? Backends.Null.NullLoggingBackend.Instance : value;

        DefaultBackendChanged?.Invoke( null, EventArgs.Empty );
      }
    }

    /// <summary>
    /// Event raised when the <see cref="DefaultBackend"/> has been changed.
    /// </summary>
    public static event EventHandler? DefaultBackendChanged;

    // support for profiles and roles

    /// <summary>
    /// Gets a collection of all registered logging profiles.
    /// </summary>
    public static LoggingProfileRepository Profiles { get; }

    /// <summary>
    /// Gets the collection of backend configuration for each logging role.
    /// </summary>
    public static LoggingRoleConfigurationRepository Roles { get; }

    /// <summary>
    /// Gets the number of milliseconds since the instance was initialized.
    /// </summary>
    public static double CurrentTimestamp { get { return stopwatch.ElapsedTicks * tickMultiplier; } }

    // For internal use only.
    /// <summary>
    /// This method can be accessed by the executing assembly of a logging framework implementation only.
    /// Application developers should never call this method.
    /// </summary>
    /// <param name="serializedExpirationDate">Binary serialized representation of the expiration date of the runtime license.</param>
    [EditorBrowsable( EditorBrowsableState.Never )]
    public static void SetRuntimeLicenseExpiration( long serializedExpirationDate )
    {
      var expirationDate = DateTime.FromBinary( serializedExpirationDate );
      if ( expirationDate.Kind != DateTimeKind.Utc )
      {
        throw new ArgumentOutOfRangeException( nameof(serializedExpirationDate), "The date kind is expected to be UTC." );
      }

      if ( runtimeLicenseExpirationDate == null || runtimeLicenseExpirationDate.Value > expirationDate )
      {
        runtimeLicenseExpirationDate = expirationDate;

        if ( IsRuntimeLicenseExpired )
        {
          // The evaluation license has expired: turn the logging subsystem off completely.
          DefaultBackend = Backends.Null.NullLoggingBackend.Instance;
          foreach ( var role in Roles )
          {
            role.Backend = Backends.Null.NullLoggingBackend.Instance;
          }
        }
      }
    }

    /// <summary>
    /// This property can be accessed by the executing assembly of a logging framework implementation only.
    /// Application developers should never call this method.
    /// </summary>
    [EditorBrowsable( EditorBrowsableState.Never )]
    public static bool IsRuntimeLicenseExpired => runtimeLicenseExpirationDate != null && runtimeLicenseExpirationDate.Value <= DateTime.UtcNow;

    // Main initialization.

    static LoggingServices()
    {
      stopwatch = Stopwatch.StartNew();

      // For the conversion to milliseconds.
      tickMultiplier = 1000.0 / Stopwatch.Frequency;

      Profiles = new LoggingProfileRepository();
      Roles = new LoggingRoleConfigurationRepository();

      // The formatters need to be initialized before the service locator.
      Formatters.Initialize();

      // Register all logging implementations as a default logger
      PostSharp.Patterns.Utilities.ServiceLocator.RegisterService<ILoggerFactory>(LoggerFactoryImpl.Instance);
      PostSharp.Patterns.Utilities.ServiceLocator.RegisterService<ILoggerFactoryProvider>(LoggerFactoryImpl.Instance);

      // We create the Meta role after the profile and role repository initialization. The constructor of LoggingRoleConfiguration
      // needs the profile repository and raises an event to the role repository.
      Roles["Meta"].Backend = new MetaLoggingBackend();

      if (Debugger.IsAttached)
      {
        ExceptionHandler = new ThrowLoggingExceptionHandler();
      }
      else
      {
        ExceptionHandler = new DefaultLoggingExceptionHandler();
      }
    }

    /// <summary>
    /// Triggers a static constructor of the <see cref="LoggingServices"/> class.
    /// </summary>
    public static void Initialize()
    {
      // Static constructor does the work.
    }

    /// <summary>
    /// Gets a source associated with a given type.
    /// </summary>
    /// <param name="role">Role.</param>
    /// <param name="type">Type.</param>
    /// <returns>A <see cref="LoggingTypeSource"/>.</returns>
    [Obsolete("Use LoggingBackend.DefaultLoggingLevelConfiguration")]
    public static LoggingTypeSource GetSource(string role, Type type)
    {
      if (role == null)
      {
        throw new ArgumentNullException(nameof(role));
        }

        if (type == null)
        {
        throw new ArgumentNullException(nameof(type));
        }

        return Roles[role].Backend.GetSource( role, type );
    }

    /// <summary>
    /// Gets a source associated with a given namespace.
    /// </summary>
    /// <param name="role">Role.</param>
    /// <param name="ns">Namespace full name. If <c>null</c>, the persistent root namespace is returned.</param>
    /// <returns>A <see cref="LoggingNamespaceSource"/>.</returns>
    [Obsolete("Use LoggingBackend.DefaultLoggingLevelConfiguration")]
    public static LoggingNamespaceSource GetSource(string role, string? ns = null)
    {
      if (role == null)
      {
        throw new ArgumentNullException(nameof(role));
      }

      return Roles[role].Backend.GetSource(role, ns);
    }

    /// <summary>
    /// Gets or sets a <see cref="ILoggingExceptionHandler"/> reacting to exceptions.
    /// </summary>
    public static ILoggingExceptionHandler? ExceptionHandler { get; set; }

    /// <summary>
    /// Called when an <see cref="Exception"/> occurred inside the logging subsystem.
    /// </summary>
    /// <param name="exception">The exception.</param>
    /// <param name="source">The <see cref="LoggingTypeSource" />, or <c>null</c> if this information is not available.</param>
    public static void OnInternalException( Exception exception, LoggingTypeSource? source )
    {
      ExceptionHandler?.OnInternalException(new LoggingExceptionInfo(exception, source, source?.Backend));
    }

    public static void OnInternalException(Exception exception, LoggingTypeSource? source, LogRecordBuilder? recordBuilder)
    {
      recordBuilder?.Dispose();
      OnInternalException(exception, source);
    }

    /// <summary>
    /// Called when an <see cref="Exception"/> occurred inside the logging subsystem.
    /// </summary>
    /// <param name="exception">The exception.</param>
    /// <param name="backend">The <see cref="LoggingBackend"/>, or <c>null</c> if this information is not available.</param>
    internal static void OnInternalException( Exception exception, LoggingBackend? backend )
    {
      ExceptionHandler?.OnInternalException(new LoggingExceptionInfo(exception, null, backend));
    }

    /// <summary>
    /// Called when the user code has passed invalid arguments to the logging subsystem.
    /// </summary>
    /// <param name="callerInfo">The <see cref="CallerInfo"/>.</param>
    /// <param name="source">The <see cref="LoggingTypeSource"/>, or <c>null</c> if this information is not available.</param>
    /// <param name="message">The message.</param>
    /// <param name="args">A list of arguments.</param>
    internal static void OnInvalidUserCode(ref CallerInfo callerInfo, LoggingTypeSource? source, string message, params object[] args)
    {
      ExceptionHandler?.OnInvalidUserCode(ref callerInfo, source, message, args);
    }

    /// <summary>
    /// Note: Previously exposed to be called from generated code. Although the corresponding method became obsolete, this class is the one
    /// on which the <see cref="FormatterRepository{TRole}.Register(System.Type,System.Type)"/> method is called.
    /// </summary>
    public class Formatters : FormatterRepository<LoggingFormattingRole>
    {
      static Formatters()
      {
        // System.Collections.Generic.IEnumerable<>
        Register(typeof(System.Collections.Generic.IEnumerable<>), typeof(CollectionFormatter<,>));

        // System.Lazy<>
        Register(typeof(Lazy<>), typeof(LazyFormatter<,>));
      }

      private Formatters()
      {
      }

      /// <summary>
      /// Triggers the initialization of the <see cref="Formatters"/> class.
      /// </summary>
      internal static void Initialize()
      {
      }
    }
  }
}
