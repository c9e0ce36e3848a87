/*
 * Thrown as a UserException with a fixed message when an operation needs the solution to be saved
 * first.
 */
using PostSharp.Patterns.Threading;
using PostSharp.Sdk;

namespace PostSharp.VisualStudio.Services.Packages.NuGet
{
    [Immutable]
    internal sealed class
        SolutionNotSavedException : UserException
    {
        public SolutionNotSavedException() : base("This operation can not be completed until the solution has been saved.")
        {
        }
    }
}
