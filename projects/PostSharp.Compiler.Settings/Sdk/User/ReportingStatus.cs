namespace PostSharp.Sdk.User
{
    /// <summary>
    /// What became of the report of an issue (kept by <see cref="UploadManager.TryChangeIssueStatus"/>). No part
    /// declares it; written from the 2.1 HQ program, which marks a report the user agreed to send.
    /// </summary>
    public enum ReportingStatus
    {
        None,
        ReportAccepted
    }
}
