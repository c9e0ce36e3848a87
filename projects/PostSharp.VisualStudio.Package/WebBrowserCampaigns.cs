namespace PostSharp.VisualStudio
{
    // In no part; written from its callers: the campaign (source) names that the web links pass to WebBrowser.OpenUrl.
    internal static class WebBrowserCampaigns
    {
        public const string SolutionProperties = "SolutionProperties";
    }
}
