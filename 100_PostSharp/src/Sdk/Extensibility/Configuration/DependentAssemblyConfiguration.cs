/*
 * Represents one dependentAssembly element: the identity of the assembly to match and an optional
 * binding redirect. ToAssemblyBindingPolicy turns these strings into a binding policy for a given
 * BindingContext, parsing the new version, the old-version range and the processor architecture.
 * Parse failures are reported as PS0096 errors and return null. An entry without a redirect yields
 * a NullAssemblyBindingPolicy.
 */
using System;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using System.Xml.Serialization;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Binding;
using PostSharp.Sdk.CodeModel.Helpers;
using System.Globalization;

namespace PostSharp.Sdk.Extensibility.Configuration
{
    [XmlType( AnonymousType = true )]
    [Serializable]
    public sealed class DependentAssemblyConfiguration
    {
        public DependentAssemblyConfiguration()
        {
        }

        /// <summary>
        /// Builds both the identity and the redirect, so an instance made this way never takes the
        /// no-redirect path in ToAssemblyBindingPolicy.
        /// </summary>
        public DependentAssemblyConfiguration(
            string oldName, string oldPublicKeyToken, string oldCulture, string oldVersion,
            string oldProcessorArchitecture,
            string newName, string newPublicKeyToken, string newVersion )
        {
            this.AssemblyIdentity = new AssemblyIdentityConfiguration
            {
                Culture = oldCulture,
                Name = oldName,
                PublicKeyToken = oldPublicKeyToken,
                ProcessorArchitecture = oldProcessorArchitecture
            };

            this.BindingRedirect = new BindingRedirectConfiguration
            {
                OldVersion = oldVersion,
                NewName = newName,
                NewPublicKeyToken = newPublicKeyToken,
                NewVersion = newVersion
            };
        }

        [XmlElement("assemblyIdentity", Namespace = "urn:schemas-microsoft-com:asm.v1")]
        public AssemblyIdentityConfiguration AssemblyIdentity { get; set; }

        [XmlElement("bindingRedirect", Namespace = "urn:schemas-microsoft-com:asm.v1")]
        public BindingRedirectConfiguration BindingRedirect { get; set; }

        public IAssemblyBindingPolicy ToAssemblyBindingPolicy( BindingContext bindingContext )
        {
            // Parsed before the redirect check and outside the try block, so anything ParseBytes
            // throws here escapes the PS0096 reporting. AssemblyIdentity must also be non-null
            // even when there is no redirect.
            byte[] publicKeyToken = AssemblyNameHelper.ParseBytes( this.AssemblyIdentity.PublicKeyToken );

            if ( this.BindingRedirect == null )
            {
                return new NullAssemblyBindingPolicy();
            }

            Version newVersion;
            Version oldVersionLow;
            Version oldVersionHigh;
            AssemblyProcessorArchitecture processorArchitecture;

            try
            {
                // An empty NewVersion leaves the target version null; a malformed one makes the
                // Version constructor throw into the catch below.
                newVersion = string.IsNullOrEmpty( this.BindingRedirect.NewVersion )
                                 ? null
                                 : new Version( this.BindingRedirect.NewVersion );

                if ( string.IsNullOrEmpty( this.BindingRedirect.OldVersion ) )
                {
                    oldVersionLow = null;
                    oldVersionHigh = null;
                }
                else
                {
                    string[] versions = this.BindingRedirect.OldVersion.Split( versionRangeSeparators );

                    switch ( versions.Length )
                    {
                        case 1:
                            oldVersionLow = new Version( versions[0] );
                            oldVersionHigh = oldVersionLow;
                            break;
                        case 2:
                            oldVersionLow = new Version( versions[0] );
                            oldVersionHigh = new Version( versions[1] );
                            break;
                        default:
                            throw new AssertionFailedException();
                    }
                }

                if ( string.IsNullOrEmpty( this.AssemblyIdentity.ProcessorArchitecture ) )
                {
                    // An empty architecture falls back to the enum's default value.
                    processorArchitecture = default( AssemblyProcessorArchitecture );
                }
                else
                {
                    // Letter case is ignored in the match. A value that does not parse throws, and
                    // the catch below reports it.
                    if ( !Enum.TryParse(
                            this.AssemblyIdentity.ProcessorArchitecture,
                            true,
                            out processorArchitecture ) )
                        throw new InvalidOperationException( string.Format(
                            CultureInfo.InvariantCulture,
                            "Invalid ProcessorArchitecture value: \"{0}\".",
                            AssemblyIdentity.ProcessorArchitecture ) );
                }
            }
            catch ( Exception exception )
            {
                // Any failure in the block above is reported as an error naming the assembly, and
                // the caller receives null instead of a policy.
                CoreMessageSource.Instance.Write(
                    MessageLocation.Unknown,
                    SeverityType.Error,
                    "PS0096", this.AssemblyIdentity.Name, exception.Message );

                return null;
            }

            // When OldVersion is empty, both bounds are null and GetFullySpecifiedVersion receives
            // null. NewPublicKeyToken is parsed here, outside the try block, so anything it throws
            // escapes PS0096.
            AssemblyBindingPolicy policy = new AssemblyBindingPolicy(
                bindingContext,
                this.AssemblyIdentity.Name,
                publicKeyToken,
                this.AssemblyIdentity.Culture,
                processorArchitecture,
                oldVersionLow.GetFullySpecifiedVersion(),
                oldVersionHigh.GetFullySpecifiedVersion(),
                this.BindingRedirect.NewName,
                AssemblyNameHelper.ParseBytes( this.BindingRedirect.NewPublicKeyToken ),
                newVersion );

            return policy;
        }

        /// <summary>
        /// The hyphen separates the low and high ends of an OldVersion range.
        /// </summary>
        private static readonly char[] versionRangeSeparators = new[] { '-' };
    }
}
