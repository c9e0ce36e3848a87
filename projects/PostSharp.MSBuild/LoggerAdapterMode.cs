namespace PostSharp.MSBuild
{
    /// <summary>
    /// How <see cref="LoggerAdapter"/> passes errors and warnings on.
    /// </summary>
    internal enum LoggerAdapterMode
    {
        Default,
        ErrorsAsWarnings,
        ErrorsAndWarningsAsInfo,
    }
}
