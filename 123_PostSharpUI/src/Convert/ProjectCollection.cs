/*
 * Observable list of Project items that the conversion window binds to its list view.
 */
using System.Collections.ObjectModel;

namespace PostSharp.UI.Convert
{
    class ProjectCollection : ObservableCollection<Project>
    {
    }
}
