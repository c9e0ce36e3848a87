namespace PostSharp.Sdk.User
{
    /// <summary>
    /// The user's choice about sending usage or error reports.
    /// </summary>
    public enum ReportingAction
    {
        /// <summary>The user has not chosen; nothing is sent.</summary>
        Ask = 0,
        On = 1,
        Off = 2
    }
}
