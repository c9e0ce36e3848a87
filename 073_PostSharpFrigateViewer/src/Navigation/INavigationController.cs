/*
 * Contract for opening source locations and replacing the current navigation state.
 */
using System.Diagnostics.CodeAnalysis;

namespace PostSharp.Frigate.Viewer.Navigation
{
    public interface INavigationController
    {
        void OpenSourceView( string file, int line );

        NavigationState CurrentState { set; }
    }
}
