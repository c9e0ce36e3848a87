/*
 * Wraps an intercepted method call as a work item, and sends any exception it raises to the owning
 * Actor's CallOnException, which may mark it handled.
 */
using PostSharp.Aspects;
using System;

namespace PostSharp.Patterns.Threading
{
    internal class ActorWorkItem : WorkItem
    {
        public ActorWorkItem(MethodInterceptionArgs args, bool clone)
          : base(args, clone)
        {
        }

        protected override void OnException(Exception e, ref bool handled)
        {
            ((Actor)this.Instance).CallOnException(e, ref handled);
        }
    }
}
