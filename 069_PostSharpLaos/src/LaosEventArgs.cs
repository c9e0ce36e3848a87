using System;
using System.Diagnostics;

namespace PostSharp.Laos
{
    /// <summary>
    /// Base class for the arguments passed to aspect events.
    /// </summary>
    [DebuggerNonUserCode]
    [DebuggerStepThrough]
    public abstract class LaosEventArgs : EventArgs
    {
        /// <summary>
        /// The internal constructor limits derivation to this assembly.
        /// </summary>
        [DebuggerNonUserCode]
        internal LaosEventArgs()
        {
        }
    }
}
