using PostSharp.Aspects;
using System;
using System.Threading;

namespace TorvoLin.Aspects
{
    /// <summary>
    /// Runs a method on a ThreadPool thread
    /// </summary>
    [Serializable]
    public class RunOnThreadPoolAttribute : MethodInterceptionAspect
    {
        public override void OnInvoke(MethodInterceptionArgs args)
        {
            // Returns to the caller at once, without waiting; return values never reach the
            // caller, and exceptions surface on the pool thread.
            ThreadPool.QueueUserWorkItem(delegate { args.Proceed(); });
        }
    }
}
