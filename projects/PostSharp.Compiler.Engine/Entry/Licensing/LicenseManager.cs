using PostSharp.Extensibility;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.Extensibility.Licensing
{
    /// <summary>
    /// A feature of the weaver that a licence must grant, with the packages that grant it.
    /// </summary>
    internal readonly struct LicenseRequirement
    {
        public static readonly LicenseRequirement AspectOptimizer = new LicenseRequirement( LicensedPackages.Framework, "Aspect Optimizer" );

        public LicenseRequirement( LicensedPackages packages, string description )
        {
            this.Packages = packages;
            this.Description = description;
        }

        public LicensedPackages Packages { get; }

        public string Description { get; }

        public override string ToString() => this.Description;
    }

    /// <summary>
    /// Licence checks of features used while weaving a module, on the <see cref="LocalLicenseManager"/>.
    /// </summary>
    internal static class LicenseManager
    {
        /// <summary>
        /// Determines whether the user licences grant <paramref name="requirement"/>; when they don't, reports an
        /// error unless <paramref name="severity"/> is <see cref="SeverityType.None"/> (a silent query).
        /// </summary>
        public static bool IsLicensed( ModuleDeclaration module, SeverityType severity, LicenseRequirement requirement, bool inherited )
        {
            IMessageSink messageSink = severity == SeverityType.None ? (IMessageSink) new NullMessageSink() : LicensingMessageSource.Instance;

            return LocalLicenseManager.Instance.IsRequirementSatisfiedByUserLicense( messageSink, requirement.Packages );
        }

        private sealed class NullMessageSink : IMessageSink
        {
            public void Write( Message message )
            {
            }
        }
    }
}
