/*
 * Pairs a docking-layout document with the view identifier it shows, both set once by the
 * protected constructor and never changed.
 */
using PostSharp.Frigate.FileFormat.Model;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using Xceed.Wpf.AvalonDock.Layout;

namespace PostSharp.Frigate.Viewer.Navigation
{
    [Immutable]
    public class CachedView
    {
        protected CachedView(LayoutDocument document, IViewId viewId)
        {
            this.Document = document;
            this.ViewId = viewId;
        }

        /// <summary>
        /// Both properties are marked [Reference], not as child objects.
        /// </summary>
        [Reference]
        public LayoutDocument Document { get; }

        [Reference]
        public IViewId ViewId { get; }
    }
}
