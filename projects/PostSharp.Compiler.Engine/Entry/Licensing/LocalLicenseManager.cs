using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using PostSharp.Extensibility;

namespace PostSharp.Sdk.Extensibility.Licensing
{
    /// <summary>
    /// The licence checks of the weaver, on the licences of the current user (<see cref="LocalUserLicenseManager"/>).
    /// A requirement is satisfied when the verified licences grant all its packages; otherwise the check reports its
    /// error.
    /// </summary>
    public abstract class LocalLicenseManager : MarshalByRefObject
    {
        private readonly ConditionalWeakTable<Project, List<InstanceLicenseRequirement>> instanceRequirements =
            new ConditionalWeakTable<Project, List<InstanceLicenseRequirement>>();

        public static LocalLicenseManager Instance => LocalUserLicenseManager.Instance;

        /// <summary>
        /// Gets the packages that the verified licences of the user grant.
        /// </summary>
        protected abstract LicensedPackages GetLicensedPackages();

        /// <summary>
        /// Gets the packages that the features of a licence give: the free edition's aspects (<see cref="LicensedFeatures.BasicFeatures"/>)
        /// give <see cref="LicensedPackages.Essentials"/>, the professional aspect features the <see cref="LicensedPackages.Framework"/>,
        /// the SDK the <see cref="LicensedPackages.Constraints"/> (weaver plug-ins of third parties); <see cref="LicensedFeatures.All"/> gives
        /// every package.
        /// </summary>
        protected static LicensedPackages GetLicensedPackages( LicensedFeatures features )
        {
            LicensedPackages packages = LicensedPackages.None;

            if ( (features & LicensedFeatures.BasicFeatures) == LicensedFeatures.BasicFeatures )
                packages |= LicensedPackages.Essentials;

            if ( (features & LicensedFeatures.ProfessionalAspectFeatures) != 0 )
                packages |= LicensedPackages.Framework;

            if ( (features & LicensedFeatures.Sdk) != 0 )
                packages |= LicensedPackages.Constraints;

            return packages;
        }

        /// <summary>
        /// Raised (by the derived manager) when a feature requires a licence that the user does not have.
        /// </summary>
        protected virtual void OnLicenseRequired()
        {
        }

        /// <summary>
        /// Determines whether the licences of the user grant <paramref name="requiredPackages"/>; if not, writes an
        /// error to <paramref name="messageSink"/>.
        /// </summary>
        public bool IsRequirementSatisfiedByUserLicense( IMessageSink messageSink, LicensedPackages requiredPackages )
        {
            return this.CheckRequirement( messageSink, requiredPackages, MessageLocation.Unknown, null );
        }

        /// <summary>
        /// Records that an aspect instance of <paramref name="project"/> requires <paramref name="requiredPackages"/>;
        /// <see cref="FinishInstanceLicenseRequirementsCheck"/> checks the requirements recorded.
        /// </summary>
        public void AddInstanceLicenseRequirement( Project project, LicensedPackages requiredPackages, MessageLocation location, string description )
        {
            if ( requiredPackages == LicensedPackages.None )
            {
                return;
            }

            List<InstanceLicenseRequirement> requirements = this.instanceRequirements.GetOrCreateValue( project );

            lock ( requirements )
            {
                requirements.Add( new InstanceLicenseRequirement( requiredPackages, location, description ) );
            }
        }

        /// <summary>
        /// Checks the licence requirements recorded for the aspect instances of <paramref name="project"/>, reports
        /// an error for each requirement that the user licences don't satisfy (once per description), and forgets them.
        /// </summary>
        public bool FinishInstanceLicenseRequirementsCheck( Project project )
        {
            if ( !this.instanceRequirements.TryGetValue( project, out List<InstanceLicenseRequirement> requirements ) )
            {
                return true;
            }

            this.instanceRequirements.Remove( project );

            bool satisfied = true;
            HashSet<string> reported = new HashSet<string>( StringComparer.Ordinal );

            foreach ( InstanceLicenseRequirement requirement in requirements )
            {
                if ( (requirement.Packages & ~this.GetLicensedPackages()) == 0 )
                {
                    continue;
                }

                satisfied = false;

                if ( reported.Add( requirement.Description + "|" + requirement.Packages ) )
                {
                    this.CheckRequirement( MessageSource.MessageSink, requirement.Packages, requirement.Location, requirement.Description );
                }
            }

            return satisfied;
        }

        private bool CheckRequirement( IMessageSink messageSink, LicensedPackages requiredPackages, MessageLocation location, string description )
        {
            LicensedPackages missingPackages = requiredPackages & ~this.GetLicensedPackages();

            if ( missingPackages == LicensedPackages.None )
            {
                return true;
            }

            CommonTrace.Licensing?.WriteLine( "No licence grants {0} (required by {1}).", missingPackages, description ?? "the weaver" );

            Message message = LicensingMessageSource.Instance.CreateMessage( location ?? MessageLocation.Unknown, SeverityType.Error, "PS0302", null,
                                                                             description ?? "This build", missingPackages );
            if ( messageSink != null )
            {
                messageSink.Write( message );
            }
            else
            {
                ((IMessageSink) LicensingMessageSource.Instance).Write( message );
            }

            this.OnLicenseRequired();

            return false;
        }

        private sealed class InstanceLicenseRequirement
        {
            public InstanceLicenseRequirement( LicensedPackages packages, MessageLocation location, string description )
            {
                this.Packages = packages;
                this.Location = location;
                this.Description = description;
            }

            public LicensedPackages Packages { get; }

            public MessageLocation Location { get; }

            public string Description { get; }
        }
    }
}
