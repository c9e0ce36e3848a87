using System;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.HQ
{
    /// <summary>
    /// Event arguments for the <see cref="LicenseRequirementSpecification.ShowExceptionEvent"/>.
    /// </summary>
    [Immutable]
    public class ShowUserViewableExceptionEventArgs : EventArgs
    {
        public ShowUserViewableExceptionEventArgs(Exception exception)
        {
            this.Exception = exception;
        }

        /// <summary>
        /// Gets the <see cref="Exception"/> to handled by the <see cref="LicensingConsole.ShowUserViewableException(System.Windows.Window,System.Exception)"/>  procedure.
        /// </summary>
        [Reference]
        public Exception Exception { get; private set; }
    }
}
