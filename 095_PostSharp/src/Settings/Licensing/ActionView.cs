/*
 * Pairs display text with a callback that receives a native window handle; Execute forwards the
 * given handle to that callback.
 */
using System;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Threading;

namespace PostSharp.Settings.Licensing
{
    [Immutable]
    public class ActionView
    {
        private readonly Action<IntPtr> action;

        /// <summary>
        /// Protected, so only derived classes can construct one.
        /// </summary>
        protected ActionView(string text, Action<IntPtr> action)
        {
            this.action = action;
            this.Text = text;
        }

        public string Text { get; private set; }

        public void Execute(IntPtr window) => this.action.Invoke(window);
    }
}
