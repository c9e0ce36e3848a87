/*
 * Menu command that, when invoked, asks the package to open the options page whose type is the
 * generic argument.
 */
using Microsoft.VisualStudio.Shell;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Threading;
using PostSharp.Serialization;
using System;
using System.ComponentModel.Design;
using PostSharp.VisualStudio.Package;

namespace PostSharp.VisualStudio.View.MenuCommands
{
    [ThreadAffine]
    public sealed partial class ShowOptionPageCommand<TOptionPage> : StaticMenuCommandBase
        where TOptionPage : UIElementDialogPage
    {
        protected override void OnInvoked(object sender, EventArgs e)
        {
            // If no package instance exists, the null-conditional call skips the request, so
            // invoking this command then does nothing and does not throw.
            PostSharpPackage.Instance?.ShowOptionPage(typeof(TOptionPage));
        }
    }
}
