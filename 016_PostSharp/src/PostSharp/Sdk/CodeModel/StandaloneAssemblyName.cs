/*
 * Holds an assembly identity supplied directly as name, version, culture and public key token,
 * plus processor architecture and a retargetable flag, and exposes it through IAssemblyName. All
 * values are set once in the constructor. The shorter constructors chain to the full one,
 * defaulting to ProcessorArchitecture.None and not retargetable. ToString delegates to
 * GetReferenceName.
 */
using System;
using System.Reflection;
using PostSharp.Reflection;

namespace PostSharp.Sdk.CodeModel
{
    public sealed class StandaloneAssemblyName : IAssemblyName
    {
        private readonly string name;
        private readonly Version version;
        private readonly string culture;
        private readonly byte[] publicKeyToken;
        private bool isRetargetable;
        private ProcessorArchitecture processorArchitecture;

        public StandaloneAssemblyName(string name, Version version, string culture, byte[] publicKeyToken)
            : this(name, version, culture, publicKeyToken, ProcessorArchitecture.None) {}

        public StandaloneAssemblyName(string name, Version version, string culture, byte[] publicKeyToken, ProcessorArchitecture processorArchitecture)
            : this(name, version, culture, publicKeyToken, processorArchitecture, false) {}

        public StandaloneAssemblyName(string name, Version version, string culture, byte[] publicKeyToken, ProcessorArchitecture processorArchitecture, bool isRetargetable)
        {
            this.name = name;
            this.publicKeyToken = publicKeyToken;
            this.culture = culture;
            this.version = version;
            this.ProcessorArchitecture = processorArchitecture;
            this.IsRetargetable = isRetargetable;
        }

        public string Name { get { return this.name; } }

        public Version Version { get { return this.version; } }

        /// <summary>
        /// Only the token is stored, so the full key cannot be produced and callers get
        /// NotSupportedException.
        /// </summary>
        public byte[] GetPublicKey()
        {
            throw new NotSupportedException();
        }

        public byte[] GetPublicKeyToken()
        {
            return this.publicKeyToken;
        }

        public string Culture { get { return this.culture; } }

        public bool IsMscorlib
        {
            get
            {
                // Either name counts as the core library, compared case-insensitively, so
                // "MSCORLIB" or "system.runtime" also match.
                return StringComparer.OrdinalIgnoreCase.Equals( this.name, "mscorlib" ) || StringComparer.OrdinalIgnoreCase.Equals( this.name, "System.Runtime" );
            }
        }

        /// <summary>
        /// A null token means weakly named. An empty array still counts as strongly named.
        /// </summary>
        public bool IsStronglyNamed { get { return this.publicKeyToken != null; } }

        public bool IsRetargetable
        {
            get { return this.isRetargetable; }
            private set { this.isRetargetable = value; }
        }

        public ProcessorArchitecture ProcessorArchitecture
        {
            get { return this.processorArchitecture; }
            private set { this.processorArchitecture = value; }
        }

        /// <summary>
        /// Returns the stored array itself, the same one GetPublicKeyToken returns, so changes to
        /// it alter this name.
        /// </summary>
        public byte[] PublicKeyToken { get { return this.publicKeyToken; } }

        public override string ToString()
        {
            return this.GetReferenceName();
        }
    }
}
