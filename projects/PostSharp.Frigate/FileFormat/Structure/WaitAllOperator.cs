namespace PostSharp.Frigate.FileFormat.Structure
{
    /// <summary>
    /// How the activities listed by a <see cref="WaitAllRecord"/> were awaited, stored as the subkind of the record.
    /// </summary>
    public enum WaitAllOperator : byte
    {
        WaitAll = 0,
        WaitAny = 1
    }
}
