/*
 * Defines a thread-affine menu command whose invoked handler is empty, so choosing it performs no
 * action.
 */
using System;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.View.MenuCommands
{
    [ThreadAffine]
    public sealed class ParentMenu : StaticMenuCommandBase
    {
        protected override void OnInvoked(object sender, EventArgs e)
        {
        }
    }
}
