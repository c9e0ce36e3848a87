/*
 * PostSharp aspect that, before the decorated method's body runs, throws
 * UnauthorizedAccessException when the current thread's principal is not authenticated.
 */
using PostSharp.Aspects;
using System;
using System.Threading;

namespace TorvoLin.Aspects
{
    [Serializable]
    public class AuthenticatedAttribute : OnMethodBoundaryAspect
    {
        public override void OnEntry(MethodExecutionArgs args)
        {
            if (!Thread.CurrentPrincipal.Identity.IsAuthenticated)
                throw new UnauthorizedAccessException("You are unauthorized to use this application.");
        }
    }
}
