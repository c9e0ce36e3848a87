namespace PostSharp.Hosting
{
    /// <summary>
    /// Exit code of the weaver's command line and hosts. The values follow the command line's documented codes
    /// (0, 10 to 13) and the code that the build client reads as an intermittent failure (15).
    /// </summary>
    public enum ProgramReturnCode
    {
        Success = 0,
        InvalidCommandLine = 10,
        Error = 11,
        Exception = 12,
        UnexpectedMessages = 13,
        MissingExpectedMessages = 14,
        IntermittentRuntimeFailure = 15
    }
}
