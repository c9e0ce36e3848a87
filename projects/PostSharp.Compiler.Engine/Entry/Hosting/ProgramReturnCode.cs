namespace PostSharp.Hosting
{
    /// <summary>
    /// Exit codes of the compiler host (the process exit code, or the code of the pipe server's end packet).
    /// </summary>
    public enum ProgramReturnCode
    {
        Success = 0,

        /// <summary>
        /// The build reported errors.
        /// </summary>
        Error = 1,

        /// <summary>
        /// The command line cannot be read.
        /// </summary>
        InvalidCommandLine = 2,

        /// <summary>
        /// An unexpected exception stopped the host (the domain manager returns the same 12).
        /// </summary>
        Exception = 12,

        /// <summary>
        /// With <c>/u</c>: a warning or error was not expected (<c>/E:</c>).
        /// </summary>
        UnexpectedMessages = 13,

        /// <summary>
        /// With <c>/u</c>: an expected message (<c>/E:</c>) was not received.
        /// </summary>
        MissingExpectedMessages = 14,

        /// <summary>
        /// A failure that another run may not have (the build client retries on it).
        /// </summary>
        IntermittentRuntimeFailure = 15
    }
}
