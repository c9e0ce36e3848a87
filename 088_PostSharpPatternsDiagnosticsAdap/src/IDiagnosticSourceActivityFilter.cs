using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Diagnostics.Custom;
using System.Diagnostics;

namespace PostSharp.Patterns.Diagnostics.Adapters.DiagnosticSource
{
    /// <summary>
    /// Determines the properties of an activity. To be used in the method <see cref="DiagnosticSourceCollectingListener.FollowActivity"/>.
    /// </summary>
    public interface IDiagnosticSourceActivityFilter
    {
        /// <summary>
        /// Determines the correlation key, i.e. the object that will be used as a key in a dictionary that maps <see cref="Activity.Start"/> messages
        /// to <see cref="Activity.Stop"/> messages. This method can also return how to react in the situation in which the correlation key
        /// is not found. If the method cannot determine a correlation key, then the correlation is skipped.
        /// </summary>
        /// <param name="message">The start or stop message.</param>
        /// <param name="correlationKey">The correlation key.</param>
        bool TryGetCorrelationKey( object message, out object correlationKey );

        /// <summary>
        /// Opens the activity associated with a <see cref="DiagnosticSource"/>.
        /// </summary>
        /// <param name="logSource">Log source.</param>
        /// <param name="activityName">Activity name.</param>
        /// <param name="callerInfo">Caller info.</param>
        /// <param name="message">The message sent to <see cref="Activity.Start"/> event.</param>
        ILogActivity? OpenActivity( LogLevelSource logSource, string activityName, ref CallerInfo callerInfo, object message );

        /// <summary>
        /// Closes an activity opened with <see cref="OpenActivity"/>.
        /// </summary>
        /// <param name="activity">The <see cref="ILogActivity"/> previously returned by <see cref="OpenActivity"/>.</param>
        /// <param name="message">The <see cref="Activity.Stop"/> message sent by the <see cref="DiagnosticSource"/>.</param>
        void CloseActivity( ILogActivity activity, object message );
    }
}
