namespace PostSharp.Extensibility
{
    /// <summary>
    /// Severity of a <see cref="Message"/>. The values from <see cref="Debug"/> to <see cref="Fatal"/> follow the
    /// build client's severity numbering, so that a message keeps its severity when it crosses the pipe.
    /// </summary>
    public enum SeverityType
    {
        None = -1,
        Debug = 0,
        Verbose = 1,
        Info = 2,
        ImportantInfo = 3,
        Warning = 5,
        Error = 6,
        Fatal = 7,
        ConfigurationError = 8
    }
}
