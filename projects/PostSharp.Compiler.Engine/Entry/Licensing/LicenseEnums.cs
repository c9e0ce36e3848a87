namespace PostSharp.Sdk.Extensibility.Licensing
{
    /// <summary>
    /// Where a licence key came from.
    /// </summary>
    public enum LicenseSource
    {
        Programmatic,
        CommandLine,
        Configuration,
        CurrentUserRegistry,
        AllUsersRegistry,

        /// <summary>
        /// Created by the licence manager itself (evaluation, anonymous).
        /// </summary>
        Internal
    }

    /// <summary>
    /// Kind of a <see cref="LicenseMessage"/>.
    /// </summary>
    public enum LicenseMessageKind
    {
        Information,
        Invalid,
        InsufficientLicense,
        EvaluationExpiring,
        SubscriptionExpiring
    }
}
