namespace PostSharp.Sdk.Extensibility.Licensing
{
    /// <summary>
    /// Kind of licence (stored as a byte in the licence body).
    /// </summary>
    public enum LicenseType : byte
    {
        None = 0,
        Commercial,
        Evaluation,
        Community,
        Anonymous,
        Personal,
        Academic,
        Site,
        Global,
        Corporate,
        Open,
        LimitedRedistribution,
        CommercialRedistribution,

        /// <summary>
        /// A valid Community licence on a Monday (see <see cref="UserLicenseManager.LoadUserLicense"/>).
        /// </summary>
        HappyMonday,

        // The licence types of the 2026 line that the settings programs name (121). No part gives their byte values;
        // these follow the 2.x values.
        Free,
        EducationOrUser,
        OpenSource,
        Startup,
        AcademicOrDevelopment,
        Benefits,
        IdeCommunity
    }
}
