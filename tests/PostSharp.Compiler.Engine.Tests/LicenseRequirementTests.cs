using System.Collections.Generic;
using PostSharp.Extensibility;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Licensing;
using Xunit;

namespace PostSharp.Compiler.Engine.Tests
{
    // The licence checks of the weaver (third-party plug-ins, aspect instances): a requirement of a package that no verified
    // licence grants is not satisfied and the check reports PS0302; a requirement of no package is.
    public class LicenseRequirementTests
    {
        public LicenseRequirementTests()
        {
            if ( !LocalUserLicenseManager.IsInitialized )
                LocalUserLicenseManager.InitializeDirect<LocalUserLicenseManager>();
        }

        private sealed class ListSink : IMessageSink
        {
            public readonly List<Message> Messages = new List<Message>();

            public void Write( Message message ) => this.Messages.Add( message );
        }

        // A licence string verifies through 051's licensing classes, and its features give packages: a Community licence
        // (which needs no signature) the free edition's Essentials; a key that does not verify, or an Anonymous licence,
        // nothing.
        [Theory]
        [InlineData( LicenseType.Community, true )]
        [InlineData( LicenseType.Anonymous, false )]
        [InlineData( LicenseType.Commercial, false )]
        public void AVerifiedLicenceGrantsThePackagesOfItsFeatures( LicenseType licenseType, bool grantsEssentials )
        {
            string licenseString = new License { LicenseId = 7, LicenseType = licenseType }.Serialize();
            LocalUserLicenseManager.Instance.LoadUserLicenses( new[] { "clear", licenseString }, LicenseSource.CommandLine, "test", null );

            Assert.Equal( grantsEssentials, LocalLicenseManager.Instance.IsRequirementSatisfiedByUserLicense( new ListSink(), LicensedPackages.Essentials ) );
            Assert.False( LocalLicenseManager.Instance.IsRequirementSatisfiedByUserLicense( new ListSink(), LicensedPackages.Framework ) );
        }

        [Fact]
        public void RequirementsFindNoLicence()
        {
            LocalUserLicenseManager.Instance.LoadUserLicenses( new[] { "clear", "1234-ABCDEFGHIJ" }, LicenseSource.CommandLine, "test", null );
            ListSink sink = new ListSink();

            Assert.True( LocalLicenseManager.Instance.IsRequirementSatisfiedByUserLicense( sink, LicensedPackages.None ) );
            Assert.False( LocalLicenseManager.Instance.IsRequirementSatisfiedByUserLicense( sink, LicensedPackages.Constraints ) );
            Assert.Equal( "PS0302", Assert.Single( sink.Messages ).MessageId );
            Assert.Equal( SeverityType.Error, sink.Messages[0].Severity );

            using Project project = new Project( new ProjectInvocationParameters( new[] { "default" } ) );
            LicensedPackages requirement = LicensedPackagesHelper.DowngradeFrameworkToEssentials( LicensedPackages.Framework, true );
            Assert.Equal( LicensedPackages.Essentials, requirement );

            LocalLicenseManager.Instance.AddInstanceLicenseRequirement( project, requirement, MessageLocation.Unknown, "TraceAspect" );
            LocalLicenseManager.Instance.AddInstanceLicenseRequirement( project, requirement, MessageLocation.Unknown, "TraceAspect" );

            IMessageSink previousSink = MessageSource.MessageSink;
            MessageSource.MessageSink = sink;
            try
            {
                Assert.False( LocalLicenseManager.Instance.FinishInstanceLicenseRequirementsCheck( project ) );
            }
            finally
            {
                MessageSource.MessageSink = previousSink;
            }

            // One error per aspect type, not per instance; the requirements are then forgotten.
            Assert.Single( sink.Messages, m => m.MessageId == "PS0302" && m.MessageText.Contains( "TraceAspect" ) );
            Assert.True( LocalLicenseManager.Instance.FinishInstanceLicenseRequirementsCheck( project ) );
        }
    }
}
