/*
 * Immutable event arguments that carry the exception given to the constructor, held by reference.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System;

namespace PostSharp.Settings
{
    [Immutable]
    public class ShowUserViewableExceptionEventArgs : EventArgs
    {
        public ShowUserViewableExceptionEventArgs(Exception exception)
        {
            Exception = exception;
        }

        [Reference] public Exception Exception { get; private set; }
    }
}
