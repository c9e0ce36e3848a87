using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace PostSharp.VisualStudio.Services
{
    /// <summary>
    /// The IDE's shell as the package's views and services reach it: its context menus, its options pages, its
    /// installed packages. In no part; written from its callers (the Aspect Explorer's control, the options service)
    /// and its implementation (034's <c>IdeService</c>).
    /// </summary>
    public interface IIdeService
    {
        ValueTask ShowContextMenuAsync( ContextMenuId contextMenuID, Point position, CancellationToken cancellationToken );

        void ShowOptionPage( Type type );

        ValueTask<bool> IsPackageInstalledAsync( Guid guid, CancellationToken cancellationToken );
    }

    /// <summary>
    /// The context menus of the Aspect Explorer's two panes. In no part; written from its callers.
    /// </summary>
    public enum ContextMenuId
    {
        AspectBrowserUpperPane,
        AspectBrowserLowerPane
    }
}
