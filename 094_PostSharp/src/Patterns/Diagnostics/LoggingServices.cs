using PostSharp.Patterns.Diagnostics.Backends.Null;
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Diagnostics.Custom;
using PostSharp.Patterns.Diagnostics.Formatters;
using PostSharp.Patterns.Formatters;
using PostSharp.Patterns.Utilities;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;

namespace PostSharp.Patterns.Diagnostics
{
    /// <summary>
    /// A set of static utility methods for logging.
    /// </summary>
    public class LoggingServices
    {
        /// <summary>
        /// Never null, because the setter replaces null with NullLoggingBackend.Instance.
        /// </summary>
        private static LoggingBackend defaultBackend = NullLoggingBackend.Instance;

        /// <summary>
        /// Gets the profiles available to apply to roles.
        /// </summary>
        public static LoggingProfileRepository Profiles { get; } = new LoggingProfileRepository();

        /// <summary>
        /// Gets the set of roles.
        /// </summary>
        public static LoggingRoleConfigurationRepository Roles { get; } = new LoggingRoleConfigurationRepository();

        /// <summary>
        /// Gets or sets the default logging backend of all roles that have not a backend.
        /// </summary>
        public static LoggingBackend DefaultBackend
        {
            get { return defaultBackend; }
            set
            {
                // Once the licence has expired, every assignment stores the null backend, even
                // when a real backend is given.
                if ( value == null || IsRuntimeLicenseExpired )
                {
                    defaultBackend = NullLoggingBackend.Instance;
                }
                else
                {
                    defaultBackend = value;
                }

                // Raised on every assignment, even when the stored value is unchanged. The sender
                // is null because the property is static.
                DefaultBackendChanged?.Invoke( null, EventArgs.Empty );
            }
        }

        public static event EventHandler DefaultBackendChanged;

        private static readonly Stopwatch stopwatch = Stopwatch.StartNew();
        /// <summary>
        /// Converts stopwatch ticks to milliseconds. With a Frequency of 10,000,000, one tick is
        /// 0.0001 ms, so 25,000 ticks give 2.5 ms.
        /// </summary>
        private static readonly double tickMultiplier = 1000d / Stopwatch.Frequency;

        /// <summary>
        /// Milliseconds since this class was initialized, not wall-clock time.
        /// </summary>
        public static double CurrentTimestamp => stopwatch.ElapsedTicks * tickMultiplier;

        public class Formatters : FormatterRepository<LoggingFormattingRole>
        {
            static Formatters()
            {
                Register( typeof( System.Collections.Generic.IEnumerable<> ), typeof( CollectionFormatter<,> ) );
                Register( typeof( Lazy<> ), typeof( LazyFormatter<,> ) );

            }

            private Formatters()
            {
                
            }

            /// <summary>
            /// Left empty. Calling it forces the static constructor above to run, so the built-in
            /// formatters are registered first.
            /// </summary>
            internal static void Initialize()
            {
                
            }
        }

        /// <summary>
        /// Gets or sets an object that handles internal exceptions and invalid user code.
        /// </summary>
        public static ILoggingExceptionHandler ExceptionHandler { get; set; } = new DefaultLoggingExceptionHandler();

        private static long lastContextId;

        static LoggingServices()
        {
            // Triggers the Formatters static constructor, so the collection and lazy formatters
            // are registered before any logging.
            LoggingServices.Formatters.Initialize();
            
            ServiceLocator.RegisterService<ILoggerFactory>( new LoggerFactory() );
        }

        /// <summary>
        /// Gets a logging source for the given role and type source.
        /// </summary>
        /// <param name="role">Role.</param>
        /// <param name="type">Object subject to logging.</param>
        /// <returns>A value of type  <see cref="LoggingTypeSource"/> defining a logging context, </returns>
        public static LoggingTypeSource GetSource( string role, Type type )
        {
            if ( role == null )
            {
                throw new ArgumentNullException( nameof( role ) );
            }

            if ( type == null )
            {
                throw new ArgumentNullException( nameof( type ) );
            }

            // Each role may have its own backend. The source comes from whichever backend
            // Roles[role] currently holds.
            return Roles[role].Backend.GetSource( role, type );
        }

        /// <summary>
        /// Gets a logging source for the given role and namespace source.
        /// </summary>
        /// <param name="role"> A logging role, for instance "Error".</param>
        /// <param name="ns">A namespace, ordinarily a dot-separated string.</param>
        public static LoggingNamespaceSource GetSource( string role, string ns = null )
        {
            if ( role == null )
            {
                throw new ArgumentNullException( nameof( role ) );
            }

            // ns may be null and is passed to the backend unchecked.
            return Roles[role].Backend.GetSource( role, ns );
        }

        /// <summary>
        /// Method invoked by the logging subsystem when it cannot handle an exception.
        /// </summary>
        /// <param name="exception">Exception.</param>
        /// <param name="source">Logging context.</param>
        public static void OnInternalException( Exception exception, LoggingTypeSource source )
        {
            try
            {
                var handler = ExceptionHandler;
                // source may be null. Then Backend is null too, and the default handler disables
                // nothing.
                handler?.OnInternalException( new LoggingExceptionInfo( exception, source, source?.Backend ) );
            }
            catch
            {
                // No way to properly handle an error in the exception handler itself.
            }
        }

        /// <summary>
        /// Used for failures not tied to a type source, so the info carries no Source.
        /// </summary>
        internal static void OnInternalException( Exception exception, LoggingBackend backend )
        {
            try
            {
                var handler = ExceptionHandler;
                handler?.OnInternalException( new LoggingExceptionInfo( exception, null, backend ) );
            }
            catch
            {
                // No way to properly handle an error in the exception handler itself.
            }
        }

        internal static void OnInvalidUserCode( ref CallerInfo callerInfo, LoggingTypeSource source, string message, params object[] args )
        {
            try
            {
                var handler = ExceptionHandler;
                handler?.OnInvalidUserCode( ref callerInfo, source, message, args );
            }
            catch
            {
                // No way to properly handle an error in the exception handler itself.
            }
        }

        /// <summary>
        /// Sets the logging subsystem expiration date. When the expiration date has passed,
        /// the logging subsystem is permanently disabled.
        /// </summary>
        /// <param name="serializedExpirationDate">Serialized expiration date.</param>
        /// <remarks>
        /// This method is for internal use only and should not be used by your application.
        /// </remarks>
        [EditorBrowsable( EditorBrowsableState.Never )]
        public static void SetRuntimeLicenseExpiration( long serializedExpirationDate )
        {
            // Expects DateTime.ToBinary output. A local or unspecified kind is rejected.
            var expirationDate = DateTime.FromBinary( serializedExpirationDate );

            if ( expirationDate.Kind != DateTimeKind.Utc )
            {
                throw new ArgumentOutOfRangeException( nameof(serializedExpirationDate), "The date kind is expected to be UTC." );
            }

            // Only an earlier date replaces the stored one, so the expiration can be brought
            // earlier but never pushed later.
            if ( !runtimeLicenseExpirationDate.HasValue || runtimeLicenseExpirationDate.Value > expirationDate )
            {
                runtimeLicenseExpirationDate = expirationDate;

                // Replaces the default and every current role backend. After that, the
                // DefaultBackend setter keeps rejecting new backends.
                if ( IsRuntimeLicenseExpired )
                {
                    DefaultBackend = NullLoggingBackend.Instance;

                    foreach ( var role in Roles )
                    {
                        role.Backend = NullLoggingBackend.Instance;
                    }
                }
            }
        }

        /// <summary>
        /// Compared with UtcNow on each read. A time exactly equal to the stored date already
        /// counts as expired.
        /// </summary>
        [EditorBrowsable( EditorBrowsableState.Never )]
        public static bool IsRuntimeLicenseExpired => runtimeLicenseExpirationDate.HasValue && runtimeLicenseExpirationDate.Value <= DateTime.UtcNow;

        internal static long GetNextContextId()
        {
            // Ids start at 1. Interlocked keeps concurrent callers from getting the same value.
            return Interlocked.Increment( ref lastContextId );
        }

        /// <summary>
        /// Null means no expiration has been set, so IsRuntimeLicenseExpired stays false.
        /// </summary>
        private static DateTime? runtimeLicenseExpirationDate;
    }
}
