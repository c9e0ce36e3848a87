using System;
using PostSharp.Reflection;

namespace PostSharp.CodeModel
{
    /// <summary>
    /// Event arguments of the <see cref="Assembly.AssemblyResolve"/> event.
    /// </summary>
    public sealed class AssemblyResolveEventArgs : EventArgs
    {
        private readonly IAssemblyName assemblyName;

        internal AssemblyResolveEventArgs( IAssemblyName name )
        {
            this.assemblyName = name;
        }

        /// <summary>
        /// Gets the <see cref="IAssemblyName"/> whose full name does not match
        /// the <see cref="AssemblyNameRef.FullName"/> of any <see cref="Assembly"/>
        /// of the current <see cref="Project"/>.
        /// </summary>
        public IAssemblyName AssemblyName
        {
            get { return this.assemblyName; }
        }

        /// <summary>
        /// Gets or sets the location of the corresponding <see cref="Assembly"/>.
        /// </summary>
        public string AssemblyLocation { get; set; }
    }
}
