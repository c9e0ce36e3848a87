namespace PostSharp.Sdk.User
{
    /// <summary>
    /// What the user chose for a kind of report (errors, usage): ask each time, send, or don't send. The compiler
    /// host names the same two first choices <see cref="Undefined"/> and <see cref="On"/>.
    /// </summary>
    public enum ReportingAction
    {
        /// <summary>Ask the user (the state of a fresh profile).</summary>
        Ask,

        /// <summary>Send without asking.</summary>
        Yes,

        /// <summary>Don't send.</summary>
        No,

        /// <summary>No choice made yet: the same as <see cref="Ask"/>.</summary>
        Undefined = Ask,

        /// <summary>Reporting is turned on: the same as <see cref="Yes"/>.</summary>
        On = Yes
    }
}
