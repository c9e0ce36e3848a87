/*
 * Pairs a VSX package with the Visual Studio version that was too low for it; both values are set
 * once, in the constructor.
 */
using System;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.HQ.Net.Messages;

namespace PostSharp.HQ.Vsx
{
    [Immutable]
    class IneligibleVsxPackage
    {
        [Reference]
        public VsxPackage Package { get; private set; }

        [Reference]
        public Version InsufficientVisualStudioVersion { get; private set; }

        /// <summary>
        /// Being protected, this constructor can only be called by derived classes.
        /// </summary>
        protected IneligibleVsxPackage( VsxPackage package, Version insufficientVisualStudioVersion)
        {
            this.Package = package;
            this.InsufficientVisualStudioVersion = insufficientVisualStudioVersion;
        }

    }
}
