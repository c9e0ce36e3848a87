/*
 * Supplies the fixed display text, codes and links used by the license registration screens, and
 * exposes the license agreement text embedded as a manifest resource in this assembly.
 */
using System.IO;
using System.Reflection;

namespace PostSharp.Settings.PostSharpIL
{
    internal class PostSharpLicenseRegistrationResources : Abstractions.ILicenseRegistrationResources
    {
        public string ProductFamilyName => "PostSharp";

        public string HighestProductEditionName => "PostSharp Ultimate";

        public string NewsletterDisplayName => "PostSharp Newsletter";

        public string NewsletterCode => "postsharp-news";

        public string EmailCourseCode => "";

        public string RegisterLicenseProcessTitle => "Select from the license options below to begin using PostSharp.";

        public string StartFreeTitle => "Use PostSharp Essentials";
        public string StartFreeDescription => "Start using PostSharp Essentials. Free as in beer, but premium features can only be applied to up to 1,000 lines of code.";

        public string TryHighestEditionTitle => "Try PostSharp Ultimate";
        public string TryHighestEditionDescription => "Start your 45-day evaluation of PostSharp Ultimate.";

        public string LicenseDocumentPublicFileName => "License and Support Agreement for PostSharp and Metalama.md";

        public Stream GetLicenseDocument()
        {
            // GetManifestResourceStream returns null when no resource has exactly this name, so
            // renaming or moving the embedded file makes this return null. The caller owns the
            // returned stream and must dispose it.
            return GetType().Assembly.GetManifestResourceStream("PostSharp.Settings.PostSharpIL.Resources.LICENSE.md");
        }

        public string PurchaseWebLink { get; } = WebLinks.CompareEditions;
    }
}
