namespace PostSharp.Frigate.FileFormat.Structure
{
    /// <summary>
    /// Status of an <see cref="ActivityCorrelationExtensionRecord"/>: whether its child activity is known yet.
    /// </summary>
    public enum ActivityCorrelationStatus : byte
    {
        Unfulfilled = 0,
        Set = 1
    }
}
