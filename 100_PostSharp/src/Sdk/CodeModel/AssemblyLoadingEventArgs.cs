using System;
using System.Reflection;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Event arguments describing a loaded assembly.
    /// </summary>
    public sealed class AssemblyLoadingEventArgs : EventArgs
    {
        private Assembly assembly;
        private Reflection.IAssemblyName assemblyName;
        private string assemblyLocation;
        private bool lazyLoading;

        /// <summary>
        /// No argument is checked for null. Every value is stored exactly as passed.
        /// </summary>
        internal AssemblyLoadingEventArgs( string assemblyLocation, bool lazyLoading, Reflection.IAssemblyName assemblyName,
                                           Assembly assembly )
        {
            this.AssemblyLocation = assemblyLocation;
            this.LazyLoading = lazyLoading;
            this.AssemblyName = assemblyName;
            this.Assembly = assembly;
        }

        /// <summary>
        /// Gets the <see cref="Assembly"/> loaded.
        /// </summary>
        public Assembly Assembly
        {
            get { return this.assembly; }
            private set { this.assembly = value; }
        }

        /// <summary>
        /// Gets the corresponding <see cref="Reflection.IAssemblyName"/>.
        /// </summary>
        public Reflection.IAssemblyName AssemblyName
        {
            get { return this.assemblyName; }
            private set { this.assemblyName = value; }
        }

        /// <summary>
        /// Gets the physical location of the assembly file.
        /// </summary>
        public string AssemblyLocation
        {
            get { return this.assemblyLocation; }
            private set { this.assemblyLocation = value; }
        }

        /// <summary>
        /// Gets or sets a boolean value indicating whether the assembly is loaded lazily.
        /// </summary>
        public bool LazyLoading
        {
            get { return this.lazyLoading; }
            set { this.lazyLoading = value; }
        }
    }
}
