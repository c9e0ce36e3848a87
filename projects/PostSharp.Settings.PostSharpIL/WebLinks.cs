using PostSharp.Settings.Abstractions;

namespace PostSharp.Settings.PostSharpIL
{
    /// <summary>
    /// The vendor's web pages that the settings programs open. Declared in no part (the 6.x lines read them from a
    /// Links resource table, absent here); the addresses follow the links prefix that the UI program accepts for
    /// <c>/notify-license</c>.
    /// </summary>
    public static class WebLinks
    {
        private const string prefix = "https://www.toolmaker.example/links/";

        public static string CompareEditions => prefix + "compare-editions";

        public static string CeipTerms => prefix + "ceip-terms";

        public static string ErrorReportingTerms => prefix + "error-reporting-terms";

        public static string PrivacyPolicy => prefix + "privacy-policy";

        public static string TrialCustomerSuccess => prefix + "trial-customer-success";

        public static string NuGetWelcomeAfterFirstActivation => prefix + "nuget-welcome-after-first-activation";

        public static string ToolingDownload => prefix + "tooling-download";
    }
}

namespace PostSharp.Settings.PostSharpIL
{
    /// <summary>The web links of the product for the settings pages (121's services root creates it).</summary>
    internal class PostSharpWebLinks : IWebLinks
    {
        public string CeipTerms => WebLinks.CeipTerms;

        public string ErrorReportingTerms => WebLinks.ErrorReportingTerms;

        public string PrivacyPolicy => WebLinks.PrivacyPolicy;

        public string TrialCustomerSuccess => WebLinks.TrialCustomerSuccess;
    }
}
