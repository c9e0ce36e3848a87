using System;
using System.Reflection;
using PostSharp.Reflection;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// A <see cref="System.Reflection.AssemblyName"/> seen as an <see cref="IAssemblyName"/> of a binding context.
    /// </summary>
    public sealed class AssemblyNameWrapper : IAssemblyName
    {
        private readonly AssemblyName name;

        private AssemblyNameWrapper( AssemblyName name, BindingContext bindingContext )
        {
            this.name = name;
            this.BindingContext = bindingContext;
        }

        /// <summary>
        /// Wraps an assembly name; with <paramref name="clone"/>, a copy of it, so that later changes of the given
        /// name do not show through.
        /// </summary>
        public static IAssemblyName GetWrapper( AssemblyName assemblyName, BindingContext bindingContext = BindingContext.Default, bool clone = true )
            => new AssemblyNameWrapper( clone ? (AssemblyName) assemblyName.Clone() : assemblyName, bindingContext );

        /// <summary>
        /// Parses a display name (<c>Name, Version=…, Culture=…, PublicKeyToken=…</c>).
        /// </summary>
        public static IAssemblyName GetWrapper( string assemblyName, BindingContext bindingContext = BindingContext.Default )
            => new AssemblyNameWrapper( new AssemblyName( assemblyName ), bindingContext );

        /// <summary>
        /// Gets the name of a loaded assembly, in the context of the running process.
        /// </summary>
        public static IAssemblyName GetWrapper( Assembly assembly ) => new AssemblyNameWrapper( assembly.GetName(), BindingContext.Runtime );

        public string Name => this.name.Name;

        public string FullName => this.name.FullName;

        public Version Version => this.name.Version;

        public string Culture => this.name.CultureName;

        public BindingContext BindingContext { get; }

        public AssemblyProcessorArchitecture ProcessorArchitecture => (AssemblyProcessorArchitecture) this.name.ProcessorArchitecture;

        public bool IsRetargetable => (this.name.Flags & AssemblyNameFlags.Retargetable) != 0;

        public bool IsStronglyNamed => this.GetPublicKeyToken() is { Length: > 0 };

        public byte[] GetPublicKey() => this.name.GetPublicKey();

        public byte[] GetPublicKeyToken() => this.name.GetPublicKeyToken();

        /// <summary>
        /// Gets the wrapped name.
        /// </summary>
        public AssemblyName GetAssemblyName() => this.name;

        public override string ToString() => this.FullName;
    }
}
