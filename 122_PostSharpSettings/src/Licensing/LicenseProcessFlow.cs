/*
 * Lists four ways the licensing process can proceed.
 */
namespace PostSharp.Settings.Licensing
{
    public enum LicenseProcessFlow
    {        
        RegisterLicenseKey,
        RegisterLicenseServer,
        StartTrial,
        RegisterFreeEdition
    }
}
