/*
 * Decides whether a configured binding redirection applies to an assembly name, and builds the
 * name it binds to. Matches always compares the name without regard to case, and checks the token,
 * culture, architecture and version range only when the policy sets them. ResolveAssembly keeps
 * each part of the old name that the policy leaves null. The null policy matches nothing and
 * throws if asked to resolve, so a caller must call Matches first, as AssemblyMapper does.
 */
using System;
using System.Globalization;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel.Helpers;

namespace PostSharp.Sdk.CodeModel.Binding
{
    /// <summary>
    /// A binding redirection of a configuration file (<c>dependentAssembly</c>: <c>assemblyIdentity</c> and
    /// <c>bindingRedirect</c>): a name of the old identity whose version is in the old range binds to the new name,
    /// public key token and version (what the redirection leaves out stays as it was).
    /// </summary>
    public sealed class AssemblyBindingPolicy : IAssemblyBindingPolicy
    {
        private readonly BindingContext bindingContext;
        private readonly string name;
        private readonly byte[] publicKeyToken;
        private readonly string culture;
        private readonly AssemblyProcessorArchitecture processorArchitecture;
        /// <summary>
        /// When null, the policy has no version range and Matches skips the version check.
        /// </summary>
        private readonly Version oldVersionLow;
        private readonly Version oldVersionHigh;
        private readonly string newName;
        private readonly byte[] newPublicKeyToken;
        private readonly Version newVersion;

        public AssemblyBindingPolicy( BindingContext bindingContext, string name, byte[] publicKeyToken, string culture,
                                      AssemblyProcessorArchitecture processorArchitecture, Version oldVersionLow, Version oldVersionHigh,
                                      string newName, byte[] newPublicKeyToken, Version newVersion )
        {
            this.bindingContext = bindingContext;
            this.name = name;
            this.publicKeyToken = publicKeyToken;
            this.culture = culture;
            this.processorArchitecture = processorArchitecture;
            this.oldVersionLow = oldVersionLow;
            this.oldVersionHigh = oldVersionHigh;
            this.newName = newName;
            this.newPublicKeyToken = newPublicKeyToken;
            this.newVersion = newVersion;
        }

        public bool Matches( IAssemblyName assemblyName )
        {
            if ( !string.Equals( assemblyName.Name, this.name, StringComparison.OrdinalIgnoreCase ) )
                return false;

            // A null token accepts an assembly with any public key token.
            if ( this.publicKeyToken != null && !this.publicKeyToken.CompareBytes( assemblyName.GetPublicKeyToken() ) )
                return false;

            // An empty policy culture accepts any culture; otherwise "neutral" and empty compare
            // as equal on both sides.
            if ( !string.IsNullOrEmpty( this.culture ) && !string.Equals( NormalizeCulture( this.culture ), NormalizeCulture( assemblyName.Culture ), StringComparison.OrdinalIgnoreCase ) )
                return false;

            // None accepts an assembly of any processor architecture.
            if ( this.processorArchitecture != AssemblyProcessorArchitecture.None && assemblyName.ProcessorArchitecture != this.processorArchitecture )
                return false;

            if ( this.oldVersionLow != null )
            {
                Version version = assemblyName.Version?.GetFullySpecifiedVersion();
                if ( version == null || version < this.oldVersionLow || version > this.oldVersionHigh )
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Culture, processor architecture and retargetability always come from the old name.
        /// </summary>
        public IAssemblyName ResolveAssembly( IAssemblyName oldAssemblyName )
            => new StandaloneAssemblyName( this.bindingContext, this.newName ?? oldAssemblyName.Name, this.newVersion ?? oldAssemblyName.Version,
                                           oldAssemblyName.Culture, this.newPublicKeyToken ?? oldAssemblyName.GetPublicKeyToken(),
                                           oldAssemblyName.ProcessorArchitecture, oldAssemblyName.IsRetargetable );

        public string OldName
            => this.oldVersionLow == null
                   ? this.name
                   : string.Format( CultureInfo.InvariantCulture, "{0}, Version={1}-{2}", this.name, this.oldVersionLow, this.oldVersionHigh );

        /// <summary>
        /// Maps null, empty and "neutral" to "", and returns any other culture unchanged.
        /// </summary>
        private static string NormalizeCulture( string culture ) => string.IsNullOrEmpty( culture ) || culture == "neutral" ? "" : culture;
    }

    /// <summary>
    /// The policy of a <c>dependentAssembly</c> without binding redirection: it matches no name.
    /// </summary>
    public sealed class NullAssemblyBindingPolicy : IAssemblyBindingPolicy
    {
        public bool Matches( IAssemblyName assemblyName ) => false;

        /// <summary>
        /// Unreachable through AssemblyMapper, which resolves only after Matches returns true.
        /// </summary>
        public IAssemblyName ResolveAssembly( IAssemblyName oldAssemblyName )
            => throw new InvalidOperationException( "The policy matches no assembly name." );

        public string OldName => "(none)";
    }
}
