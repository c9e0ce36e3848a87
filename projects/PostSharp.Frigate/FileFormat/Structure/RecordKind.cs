namespace PostSharp.Frigate.FileFormat.Structure
{
    /// <summary>
    /// Kind of a record, stored in the first byte of its <see cref="RecordHeader"/>. <see cref="None"/> (zero)
    /// marks the free space at the end of a page.
    /// </summary>
    public enum RecordKind : byte
    {
        None = 0,
        PageHeader = 1,
        Process = 2,
        Thread = 3,
        ThreadListNode = 4,
        ThreadSegment = 5,
        Activity = 6,
        String = 7,
        Utf16String = 8,
        FormattingString = 9,
        Exception = 10,
        StackFrame = 11,
        Index = 12,
        IndexEntry = 13,
        WaitAll = 14,
        WaitAny = 15,
        Request = 16,
        ExternalReference = 17,
        ExceptionExtension = 18,
        AsyncActivityExtension = 19,
        AsyncActivitySegmentExtension = 20,
        ActivityCorrelation = 21,
        WaitDependencyExtension = 22,
        IndexedActivityExtension = 23
    }
}
