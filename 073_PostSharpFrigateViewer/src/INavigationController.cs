/*
 * Declares the navigation operations that views call to open thread, logical, source or index
 * views, plus SetNoSource. The goto-activity parameters default to default(ActivityAddress) when
 * omitted.
 */
using PostSharp.Frigate.FileFormat.Access;
using PostSharp.Frigate.FileFormat.Structure;

namespace PostSharp.Frigate.Viewer
{
    public interface INavigationController
    {
        void OpenThreadView( RecordAddress<ThreadRecord> threadAddress, ActivityAddress gotoActivity = default(ActivityAddress) );

        void OpenLogicalView( ActivityAddress rootActivity, ActivityAddress gotoActivity = default(ActivityAddress) );

        void OpenSourceView(string file, int line);

        void OpenIndexView( RecordAddress<IndexRecord> index );

        void SetNoSource();
    }
}
