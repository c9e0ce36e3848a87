namespace PostSharp.Frigate.FileFormat.Structure
{
    /// <summary>
    /// How the children of an activity executed (<see cref="ActivityRecord.ExecutionMode"/>).
    /// </summary>
    public enum ActivityExecutionMode : byte
    {
        Sequential = 0,
        Parallel = 1,
        HasParallelSibling = 2
    }
}
