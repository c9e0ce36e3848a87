using System;
using System.Windows.Threading;
using PostSharp.Aspects;

namespace PostSharp.Settings.UI
{
    /// <summary>
    /// Requires a method of a WPF object to run on the object's thread (the UI thread): a call from another thread
    /// fails with <see cref="InvalidOperationException"/>. Declared in no part: written from its use (119's wizard
    /// window), as an aspect the weaver applies.
    /// </summary>
    [Serializable]
    [AttributeUsage( AttributeTargets.Method )]
    public sealed class EnsureUIThreadAttribute : OnMethodBoundaryAspect
    {
        public override void OnEntry( MethodExecutionArgs args )
        {
            if ( args.Instance is DispatcherObject dispatcherObject && !dispatcherObject.CheckAccess() )
            {
                throw new InvalidOperationException( $"The method {args.Method.Name} must be called on the UI thread." );
            }
        }
    }
}
