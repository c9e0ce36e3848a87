using PostSharp.Patterns.Diagnostics.Backends.Null;
using System;

namespace PostSharp.Patterns.Diagnostics.Contexts
{
    /// <summary>
    /// Information about the method being executed in a context.
    /// </summary>
    /// <remarks>
    /// <para>An instance of the <see cref="LogMemberInfo"/> class is created by the code
    /// injected by backends and captured into a <see cref="ActivityLoggingContext"/> object. 
    /// To log to these backends, <b>PostSharp.Patterns.Diagnostics</b> uses the tools provided by that package,  
    /// therefore it never uses a <see cref="LogMemberInfo"/> instances. It is used by backends.</para>
    /// </remarks>
    public readonly struct LogMemberInfo
    {
        private readonly LoggingProfile profile;

        private readonly LoggingTypeSource source;

        private readonly ThreadLoggingContext threadContext;

        private readonly string memberName;

        private readonly int parameterCount;

        private readonly int returnValueCount;

        private readonly int genericParameterCount;

        private readonly SourceLineInfo sourceLineInfo;

        /// <summary>
        /// Initializes a new <see cref="LogMemberInfo"/>.
        /// </summary>
        /// <param name="profile">Profile configuration.</param>
        /// <param name="source">Logging type source.</param>
        /// <param name="memberName">Name of the method.</param>
        /// <param name="parameterCount">Number of parameters of the method.</param>
        /// <param name="returnValueCount">Number of return values of the method.</param>
        /// <param name="genericParameterCount">Number of generic parameters of the method.</param>
        [Obsolete( "Use the constructor that takes a LoggingSourceLocalState instead of a LoggingTypeSource." )]
        public LogMemberInfo( LoggingProfile profile, LoggingTypeSource source, string memberName, int parameterCount, int returnValueCount, int genericParameterCount )
        {
            this.profile = profile;
            this.source = source;
            this.memberName = memberName;
            this.parameterCount = parameterCount;
            this.genericParameterCount = genericParameterCount;
            this.sourceLineInfo = default;
            this.returnValueCount = returnValueCount;
            this.threadContext = null;
        }

        /// <summary>
        /// Initializes a new <see cref="LogMemberInfo"/>.
        /// </summary>
        /// <param name="profile">Profile configuration.</param>
        /// <param name="localState">Information about the source of log records and the logging context.</param>
        /// <param name="memberName">Name of the method.</param>
        /// <param name="parameterCount">Number of parameters of the method.</param>
        /// <param name="returnValueCount">Number of return values of the method.</param>
        /// <param name="genericParameterCount">Number of generic parameters of the method.</param>
        public LogMemberInfo( LoggingProfile profile, in LoggingSourceLocalState localState, string memberName, int parameterCount, int returnValueCount, int genericParameterCount )
        {
            this.profile = profile;
            this.memberName = memberName;
            this.parameterCount = parameterCount;
            this.genericParameterCount = genericParameterCount;
            this.sourceLineInfo = default;
            this.returnValueCount = returnValueCount;
            this.threadContext = localState.ThreadContext;
            this.source = localState.Source;
        }

        /// <summary>
        /// Initializes a new <see cref="LogMemberInfo"/>.
        /// </summary>
        /// <param name="profile">Profile configuration.</param>
        /// <param name="source">Logging type source.</param>
        /// <param name="memberName">Name of the method.</param>
        /// <param name="parameterCount">Number of parameters of the method.</param>
        /// <param name="returnValueCount">Number of return values of the method.</param>
        /// <param name="genericParameterCount">Number of generic parameters of the method.</param>
        /// <param name="file">Path to the source file containing the statement.</param>
        /// <param name="line">Line of the statement.</param>
        /// <param name="column">Column of the statement.</param>
        [Obsolete( "Use the constructor that takes a LoggingSourceLocalState instead of a LoggingTypeSource." )]
        public LogMemberInfo( LoggingProfile profile, LoggingTypeSource source, string memberName, int parameterCount, int returnValueCount, int genericParameterCount, string file, int line, int column )
        {
            this.profile = profile;
            this.source = source;
            this.memberName = memberName;
            this.parameterCount = parameterCount;
            this.genericParameterCount = genericParameterCount;
            this.returnValueCount = returnValueCount;
            this.sourceLineInfo = new SourceLineInfo( file, line, column );
            this.threadContext = null;
        }

        /// <summary>
        /// Initializes a new <see cref="LogMemberInfo"/>.
        /// </summary>
        /// <param name="profile">Profile configuration.</param>
        /// <param name="localState">Information about the source of log records and the logging context.</param>
        /// <param name="memberName">Name of the method.</param>
        /// <param name="parameterCount">Number of parameters of the method.</param>
        /// <param name="returnValueCount">Number of return values of the method.</param>
        /// <param name="genericParameterCount">Number of generic parameters of the method.</param>
        /// <param name="file">Path to the source file containing the statement.</param>
        /// <param name="line">Line of the statement.</param>
        /// <param name="column">Column of the statement.</param>
        public LogMemberInfo( LoggingProfile profile, in LoggingSourceLocalState localState, string memberName, int parameterCount, int returnValueCount, int genericParameterCount, string file, int line, int column )
        {
            this.profile = profile;
            this.source = localState.Source;
            this.threadContext = localState.ThreadContext;
            this.memberName = memberName;
            this.parameterCount = parameterCount;
            this.genericParameterCount = genericParameterCount;
            this.returnValueCount = returnValueCount;
            this.sourceLineInfo = new SourceLineInfo( file, line, column );
        }

        /// <summary>
        /// Gets the profile.
        /// </summary>
        public LoggingProfile Profile => this.profile;

        /// <summary>
        /// Gets the logging type source (which is typically the declaring type of the method).
        /// </summary>
        public LoggingTypeSource Source => this.source;

        /// <summary>
        /// Gets the thread-level logging context. This property is available
        /// only if the caller has used a constructor that takes a <see cref="LoggingSourceLocalState"/>.
        /// </summary>
        public ThreadLoggingContext ThreadContext => this.threadContext;

        /// <summary>
        /// Gets the name of the method.
        /// </summary>
        public string MemberName => this.memberName;

        /// <summary>
        /// Gets the number of parameters of the method.
        /// </summary>
        public int ParameterCount => this.parameterCount;

        /// <summary>
        /// Gets the number of return values of the method.
        /// </summary>
        public int ReturnValueCount => this.returnValueCount;

        /// <summary>
        /// Gets the number of generic parameters of the method.
        /// </summary>
        public int GenericParameterCount => this.genericParameterCount;

        /// <summary>
        /// Gets the source line information&amp;mdash;file, line, column&amp;mdash;of the injected code.
        /// </summary>
        public SourceLineInfo SourceLineInfo => this.sourceLineInfo;

        internal LogMemberInfo WithLoggingSourceLocalState( LoggingTypeSource typeSource, ThreadLoggingContext threadLoggingContext )
        {
            LoggingSourceLocalState loggingSourceLocalState = new LoggingSourceLocalState( threadLoggingContext, typeSource );
            return new LogMemberInfo( this.Profile, loggingSourceLocalState, this.MemberName, this.parameterCount, this.returnValueCount, this.genericParameterCount, this.SourceLineInfo.File, this.SourceLineInfo.Line, this.SourceLineInfo.Column );
        }
    }
}
