/*
 * Checks that MustInstallVsx asks for the extension package to be installed when its target Visual
 * Studio version is installed and the repository reports no copy of the extension. A stub
 * repository is put into the utilities' private vsxRepository field through reflection. It answers
 * only the version queries and throws for everything else.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using PostSharp.Settings.Vsx;
using PostSharp.Settings.Vsx.Installation;
using PostSharp.Settings.Vsx.VisualStudio;
using PostSharp.Settings.Wizard.Progress;
using Xunit;

namespace PostSharp.Settings.Tests
{
    // The setup asks the utilities whether the extension's package for a Visual Studio version must be installed:
    // it must when that Visual Studio is installed and has no copy of the extension.
    public class VsxUtilitiesTests
    {
        [Fact]
        public void ThePackageOfAnInstalledVisualStudio2019WithoutTheExtensionMustBeInstalled()
        {
            const string vsVersion = "16.0";
            // The package targets the same version string that the stub reports as installed, so
            // the two must stay equal.
            var package = new VsxPackage( VsxUtilities.PostSharpVsixPackageId, "Tools", false, "PostSharp.VisualStudio.Package.dll",
                                          new Version( 6, 0 ), null, "PostSharp.VisualStudio.vsix", Version.Parse( vsVersion ), null );
            var utilities = new VsxUtilities();
            // Injects the stub by field name; if that private field is renamed, GetField returns
            // null and SetValue throws.
            typeof(VsxUtilities).GetField( "vsxRepository", BindingFlags.Instance | BindingFlags.NonPublic )
                                .SetValue( utilities, new Repository( vsVersion ) );

            Assert.True( utilities.MustInstallVsx( package ) );
        }

        // One Visual Studio installed, without the extension.
        private sealed class Repository : IVsxRepository
        {
            private readonly string installedVersion;

            public Repository( string installedVersion ) => this.installedVersion = installedVersion;

            /// <summary>
            /// Only the one version given to the constructor counts as installed.
            /// </summary>
            public bool IsVisualStudioInstalled( string version ) => version == this.installedVersion;

            public bool IsVsxInstalled( string vsVersion, VsxPackage package, Version minimalVersion ) => false;

            public bool IsVsxUpdateRequired( string vsVersion, VsxPackage package ) => false;

            public Version GetVsxInstalledVersion( string vsVersion, VsxPackage package ) => null;

            /// <summary>
            /// The members that throw are not expected to be reached by MustInstallVsx for this
            /// package; reaching one of them fails the test.
            /// </summary>
            public IEnumerable<VisualStudioInstance> GetAllInstances() => throw new NotSupportedException();

            public Version GetVsUpdateVersion( Version skuVersion, VisualStudioInstance instance ) => throw new NotSupportedException();

            public IEnumerable<MissingPrerequisite> GetMissingPrerequisites( VsxPackage package, VisualStudioInstance instance ) => throw new NotSupportedException();

            public IProgressTask CreateInstallVsxTask( EligibleInstallationInstance instance, bool hideTask ) => throw new NotSupportedException();
        }
    }
}
