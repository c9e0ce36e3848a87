/*
 * Keeps advice records in a thread-safe keyed collection, indexed by each advice's declaration, so
 * one declaration maps to at most one advice.
 */
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Model.Collections;

namespace PostSharp.VisualStudio.Model.Aspects
{
    public class AdviceInfoCollection : ConcurrentKeyedCollection<DeclarationInfo, AdviceInfo>
    {
        protected override DeclarationInfo GetKeyForItem( AdviceInfo item )
        {
            return item.AdviceDeclaration;
        }
    }
}
