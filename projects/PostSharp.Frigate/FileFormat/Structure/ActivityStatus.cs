namespace PostSharp.Frigate.FileFormat.Structure
{
    /// <summary>
    /// Status of an activity (<see cref="ActivityRecord.Status"/>): its state while it runs, how it ended, or the
    /// level of a message recorded as an activity.
    /// </summary>
    public enum ActivityStatus : byte
    {
        Unset = 0,
        Unknown,
        InProgress,
        Running,
        Suspended,
        Completed,
        Succeeded,
        Failed,
        Unavailable,
        Trace,
        Debug,
        Info,
        Warning,
        Error,
        Critical
    }
}
