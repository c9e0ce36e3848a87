/*
 * Immutable event arguments that carry the project target an event concerns. The protected
 * constructor lets only derived types create them, and the project is required, so it cannot be
 * null.
 */
using System;
using PostSharp.Aspects.Advices;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Reflection;
using PostSharp.VisualStudio.Model.ProjectSystem;

namespace PostSharp.VisualStudio.Services
{
    [Immutable]
    public class ProjectEventArgs : EventArgs
    {
        protected ProjectEventArgs([Required] PsProjectTargetInfo project)
        {
            this.Project = project;
        }

        [Reference]
        public PsProjectTargetInfo Project { get;}
    }
}
