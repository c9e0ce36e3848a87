/*
 * PostSharp aspect that, on entry to the decorated method, rejects callers whose thread principal
 * lacks the role given to the constructor.
 */
using PostSharp.Aspects;
using System;
using System.Threading;

namespace TorvoLin.Aspects
{
    [Serializable]
    public class AuthorizedAttribute : OnMethodBoundaryAspect
    {
        private string _roles = string.Empty;

        public AuthorizedAttribute(string roles)
        {
            _roles = roles;
        }

        public override void OnEntry(MethodExecutionArgs args)
        {
            // The whole string goes to IsInRole as one role name and is not split.
            if (!Thread.CurrentPrincipal.IsInRole(_roles))
                throw new UnauthorizedAccessException("You are not authorized to use this application.");
        }
    }
}
