namespace PostSharp.Compiler.Client.Pipe
{
    /// <summary>
    /// Win32 error codes that <see cref="PipeStream"/> tests for.
    /// </summary>
    internal enum ErrorCodes
    {
        ERROR_FILE_NOT_FOUND = 2,
        ERROR_PIPE_BUSY = 231,
        ERROR_PIPE_NOT_CONNECTED = 233,
    }
}
