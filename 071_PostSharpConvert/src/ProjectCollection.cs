/*
 * Observable list of Project items that raises change notifications when items are added or
 * removed.
 */
using System.Collections.ObjectModel;

namespace PostSharp.Convert
{
    internal class ProjectCollection : ObservableCollection<Project>
    {
    }
}
