namespace PostSharp.HQ.Licensing
{
    // The ways into the registration process of the 3.x line that its licence process branches to; in no part under
    // this namespace (122's enum of that name has the 2026 flows): written from its caller, LicenseProcess.
    public enum LicenseProcessFlow
    {
        RegisterLicense,
        StartEvaluationPeriod,
        RegisterAnonymousLicense,
        RegisterExpressLicense
    }
}
