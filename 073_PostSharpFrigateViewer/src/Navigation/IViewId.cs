/*
 * Identifies an immutable, equatable view that builds its own activity list view model from a
 * navigation controller.
 */
using System;
using PostSharp.Frigate.Viewer.Activities;
using PostSharp.Patterns.Threading;

namespace PostSharp.Frigate.Viewer.Navigation
{
    [Immutable]
    public interface IViewId : IEquatable<IViewId>
    {
        ActivityListViewModel CreateViewModel( INavigationController navigationController );
    }
}
