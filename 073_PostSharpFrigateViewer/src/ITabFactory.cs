/*
 * Opens new viewer tabs, either for one thread or for a logical view rooted at an activity.
 */
using PostSharp.Frigate.FileFormat.Access;
using PostSharp.Frigate.FileFormat.Structure;

namespace PostSharp.Frigate.Viewer
{
    public interface ITabFactory
    {
        void OpenThreadView(RecordAddress<ThreadRecord> threadAddress, ActivityAddress gotoActivity = default(ActivityAddress));

        /// <summary>
        /// gotoActivity defaults to a null address, so a caller may open the view without choosing
        /// an activity to go to.
        /// </summary>
        void OpenLogicalView(ActivityAddress rootActivity, ActivityAddress gotoActivity = default(ActivityAddress));
    }
}
