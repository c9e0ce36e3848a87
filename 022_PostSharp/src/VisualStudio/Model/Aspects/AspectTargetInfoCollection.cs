/*
 * Holds an instance's targets in a thread-safe collection keyed by target declaration, so each
 * declaration carries at most one target per instance.
 */
using System.Diagnostics;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Model.Collections;

namespace PostSharp.VisualStudio.Model.Aspects
{
    [DebuggerTypeProxy( typeof( EnumerableViewer<AspectTargetInfo> ) )]
    public class AspectTargetInfoCollection : ConcurrentKeyedCollection<DeclarationInfo, AspectTargetInfo>
    {
        protected override DeclarationInfo GetKeyForItem( AspectTargetInfo item )
        {
            return item.TargetDeclaration;
        }
    }
}
