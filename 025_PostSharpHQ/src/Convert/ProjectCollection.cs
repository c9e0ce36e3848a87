/*
 * Observable list of Project items that raises change notifications on edits.
 */
namespace PostSharp.HQ.Convert
{
    using System;
    using System.Collections.ObjectModel;
    using PostSharp.Convert;

    class ProjectCollection : ObservableCollection<Project>
    {
    }
}
