namespace PostSharp.HQ.Convert
{
    using System;
    using System.Collections.ObjectModel;

    class ProjectCollection : ObservableCollection<Project>
    {
    }
}
