/*
 * Lists the kinds of activity, each stored as one byte.
 */
namespace PostSharp.Frigate.FileFormat.Structure
{
    /// <summary>
    /// Kind of an activity (<see cref="ActivityRecord.ActivityKind"/>).
    /// </summary>
    public enum ActivityKind : byte
    {
        None = 0,
        /// <summary>
        /// Later members count up from here, Thread 1 to AsyncActivitySegment 13, so inserting or
        /// reordering members changes the byte stored for each kind after it.
        /// </summary>
        Thread,
        Method,
        MethodContinuation,
        Iterator,
        CustomActivity,
        Ephemeral,
        Waiting,
        AsyncMethod,
        AsyncMethodSegment,
        AsyncCustomActivity,
        AsyncCustomActivitySegment,
        AsyncActivity,
        AsyncActivitySegment
    }
}
