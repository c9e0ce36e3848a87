/*
 * Intercepts calls to the decorated instance method and runs them on the thread that owns the
 * instance's Dispatcher.
 */
using PostSharp.Aspects;
using System;
using System.Windows.Threading;

namespace TorvoLin.Aspects
{
    /// <summary>
    /// Runs a method on the UI thread
    /// </summary>
    [Serializable]
    public class RunOnUIThreadAttribute : MethodInterceptionAspect
    {
        public override void OnInvoke(MethodInterceptionArgs args)
        {
            var dobj = ((DispatcherObject)args.Instance);
            // On the dispatcher's own thread the call proceeds directly; otherwise Invoke marshals
            // it and blocks the caller until it finishes.
            if (dobj.CheckAccess())
                args.Proceed();
            else
                dobj.Dispatcher.Invoke((Action)(()=>args.Proceed()));
                
        }
    }
}
