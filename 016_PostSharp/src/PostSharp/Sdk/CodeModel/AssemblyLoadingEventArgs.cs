/*
 * Carries the details of an assembly that is about to be loaded to event handlers. Location, name
 * and reflection assembly are fixed when the arguments are built, while LazyLoading has a public
 * setter, so a handler receiving the arguments can change it.
 */
using System;
using System.Reflection;

namespace PostSharp.Sdk.CodeModel
{
    public sealed class AssemblyLoadingEventArgs : EventArgs
    {
        /// <summary>
        /// Only code in this assembly creates these arguments; lazyLoading supplies the initial
        /// value that handlers may then override.
        /// </summary>
        internal AssemblyLoadingEventArgs(string assemblyLocation, bool lazyLoading, PostSharp.Reflection.IAssemblyName assemblyName, Assembly assembly)
        {
            this.AssemblyLocation = assemblyLocation;
            this.LazyLoading = lazyLoading;
            this.AssemblyName = assemblyName;
            this.Assembly = assembly;
        }

        public Assembly Assembly { get; private set; }

        public PostSharp.Reflection.IAssemblyName AssemblyName { get; private set; }

        public string AssemblyLocation { get; private set; }
        
        /// <summary>
        /// Gets or sets a value indicating whether the assembly should be lazy-loaded.
        /// </summary>
        public bool LazyLoading { get; set; }
    }
}
