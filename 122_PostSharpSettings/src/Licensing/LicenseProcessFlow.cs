namespace PostSharp.Settings.Licensing
{
    public enum LicenseProcessFlow
    {        
        EnterKey,
        StartTrial,
        StartEssentials
    }
}
