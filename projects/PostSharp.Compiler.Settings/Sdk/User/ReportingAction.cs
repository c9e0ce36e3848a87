namespace PostSharp.Sdk.User
{
    /// <summary>
    /// What the user chose for a kind of report (errors, usage): ask each time, send, or don't send.
    /// </summary>
    public enum ReportingAction
    {
        /// <summary>Ask the user (the state of a fresh profile).</summary>
        Ask,

        /// <summary>Send without asking.</summary>
        Yes,

        /// <summary>Don't send.</summary>
        No
    }
}
