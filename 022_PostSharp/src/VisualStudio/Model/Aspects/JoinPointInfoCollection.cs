/*
 * Stores join points in a thread-safe collection where each join point is its own key, so equal
 * join points are stored only once.
 */
using System.Diagnostics;
using PostSharp.VisualStudio.Model.Collections;

namespace PostSharp.VisualStudio.Model.Aspects
{
    [DebuggerTypeProxy( typeof( EnumerableViewer<JoinPointInfo> ) )]
    public class JoinPointInfoCollection : ConcurrentKeyedCollection<JoinPointInfo, JoinPointInfo>
    {
        protected override JoinPointInfo GetKeyForItem( JoinPointInfo item )
        {
            return item;
        }
    }
}
