/*
 * Immutable event payload handing the exception to ShowUserViewableException subscribers, holding
 * it as a reference rather than an owned child.
 */
using PostSharp;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Reflection;
using System;

namespace PostSharp.Settings.ErrorHandling
{
    [Immutable]
    public class ShowExceptionEventArgs : EventArgs
    {
        [Reference]
        public Exception Exception { get; private set; }

        public ShowExceptionEventArgs( Exception exception )
        {
            Exception = exception;
        }
    }


}
