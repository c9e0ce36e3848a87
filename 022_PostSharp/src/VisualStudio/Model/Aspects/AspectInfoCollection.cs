/*
 * Holds aspects in a thread-safe collection keyed by their declaration.
 */
using System.Diagnostics;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Model.Collections;

namespace PostSharp.VisualStudio.Model.Aspects
{
    [DebuggerTypeProxy( typeof( EnumerableViewer<AspectInfo> ) )]
    public class AspectInfoCollection : ConcurrentKeyedCollection<DeclarationInfo, AspectInfo>
    {
        protected override DeclarationInfo GetKeyForItem( AspectInfo item )
        {
            return item.AspectDeclaration;
        }

        /// <summary>
        /// Tests by key, not by reference: this is true when any aspect with the same declaration
        /// is stored, even a different object.
        /// </summary>
        public bool ContainsSameKey( AspectInfo item )
        {
            return this.Contains( this.GetKeyForItem( item ) );
        }
    }
}
