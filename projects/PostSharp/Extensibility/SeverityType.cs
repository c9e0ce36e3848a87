namespace PostSharp.Extensibility
{
    /// <summary>
    /// Severity of a <see cref="Message"/>, ordered from the least to the most severe (callers compare with
    /// <c>&lt;=</c> and <c>&gt;=</c>); <see cref="None"/> stands below all and means that no message is to be emitted.
    /// </summary>
    public enum SeverityType
    {
        None = -1,
        Debug = 0,
        Verbose = 1,
        Info = 2,
        ImportantInfo = 3,
        Warning = 4,
        Error = 5,
        Fatal = 6,
        ConfigurationError = 7
    }
}
