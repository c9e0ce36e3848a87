/*
 * Holds an assembly's name, version, culture, public key token, processor architecture and
 * retargetable flag as fixed values tied to a BindingContext. These are given either directly or
 * read from another IAssemblyName. Only the token is kept, never the full public key, so strong
 * naming is judged by whether a token is present. The text form comes from GetReferenceName.
 */
using System;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Sdk.CodeModel
{
    public partial class StandaloneAssemblyName : IAssemblyName, ICacheable
    {
        private readonly string name;

        private readonly Version version;
        private readonly string? culture;

        private readonly byte[]? publicKeyToken;

        public StandaloneAssemblyName(
            BindingContext bindingContext,
            string name,
            Version version,
            string? culture,
            byte[]? publicKeyToken,
            AssemblyProcessorArchitecture processorArchitecture = AssemblyProcessorArchitecture.None,
            bool isRetargetable = false)
        {
            this.name = name;
            this.publicKeyToken = publicKeyToken;
            this.culture = culture;
            this.version = version;
            this.ProcessorArchitecture = processorArchitecture;
            this.IsRetargetable = isRetargetable;
            this.BindingContext = bindingContext;
        }

        /// <summary>
        /// Reads every value from originalName once, at construction, so later changes to that
        /// object are not reflected here.
        /// </summary>
        public StandaloneAssemblyName(IAssemblyName originalName)
            : this(
                originalName.BindingContext,
                originalName.Name,
                originalName.Version,
                originalName.Culture,
                originalName.GetPublicKeyToken(),
                originalName.ProcessorArchitecture,
                originalName.IsRetargetable)
        {
        }

        public string Name => this.name;

        public Version Version => this.version;

        public byte[] GetPublicKey()
        {
            // No public key is stored, so every call throws rather than returning a value.
            throw new NotSupportedException();
        }

        public byte[]? GetPublicKeyToken()
        {
            return this.publicKeyToken;
        }

        public string? Culture => this.culture;

        /// <summary>
        /// Only a null token means not strongly named, so an empty array still counts as strongly
        /// named.
        /// </summary>
        public bool IsStronglyNamed => this.publicKeyToken != null;

        public bool IsRetargetable { get; private set; }

        public AssemblyProcessorArchitecture ProcessorArchitecture { get; private set; }

        public BindingContext BindingContext { get; }

        public byte[]? PublicKeyToken => this.publicKeyToken;

        /// <summary>
        /// Defaults to false and can be set only from inside this assembly.
        /// </summary>
        public bool IsUnified { get; internal set; }

        public override string ToString()
        {
            return this.GetReferenceName();
        }

        /// <summary>
        /// Every instance reports the same fixed ETag of 0.
        /// </summary>
        int ICacheable.ETag => 0;
    }
}
