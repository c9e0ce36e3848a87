namespace PostSharp.Patterns.Recording
{
    /// <summary>
    /// The direction in which replay in performed. Passed as argument to
    /// <see cref="RecordableAttribute.OnReplaying"/> and <see cref="RecordableAttribute.OnReplayed"/>.
    /// </summary>
    public enum ReplayKind
    {
        Undo = 0,
        Redo = 1
    }
}
