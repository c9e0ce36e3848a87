/*
 * Gives the settings executable's exit codes: zero for success, a distinct nonzero value for each
 * kind of failure.
 */
namespace PostSharp.Settings
{
    /// <summary>
    /// Exit codes of PostSharp.Settings.exe.
    /// </summary>
    public enum CliExitCodes
    {
        Success = 0,
        UserException = 1,
        InsuficientPermissions = 2,
        CannotRegisterLicense = 3,
        GeneralInstallVsxError = 4,
        MissingPrerequisite = 5,
        LockingProcessDetected = 6
    }
}
