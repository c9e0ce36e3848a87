/*
 * Result codes: Success is 0, and 1 through 4 name distinct failure outcomes.
 */
namespace PostSharp.Settings.CompiledImages
{
    public enum CompiledImagesManagerExitCode
    {
        Success = 0,
        InsufficientPrivileges = 1,
        ProcessAlreadyRunning = 2,
        AlreadyInstalled = 3,
        OtherError = 4,
    }
}
