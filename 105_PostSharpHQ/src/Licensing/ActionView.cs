/*
 * Pairs a display text with a delegate that takes a native window handle, and runs it on demand.
 */
using System;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.HQ.Licensing;


[Immutable]
public class ActionView
{
    private readonly Action<nint> action;

    public ActionView( string text, Action<nint> action )
    {
        this.action = action;
        this.Text = text;
    }

    public string Text { get; private set; }

    public void Execute( nint window )
    {
        // A null action fails only here, when invoked.
        this.action(window);
    }
}
