/*
 * Keeps advices keyed by their advice declaration in a concurrent keyed collection, so at most one
 * advice per declaration is stored, and adds an indexer for lookup.
 */
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Model.Aspects;

namespace PostSharp.VisualStudio.Model.Aspects
{
    public class AdviceInfoCollection : ConcurrentKeyedCollection<DeclarationInfo, AdviceInfo>
    {
        protected override DeclarationInfo GetKeyForItem( AdviceInfo item )
        {
            return item.AdviceDeclaration;
        }

        /// <summary>
        /// Returns null rather than throwing when no advice is stored under the declaration.
        /// </summary>
        public AdviceInfo this[DeclarationInfo advisingDeclaration]
        {
            get
            {
                if (this.Dictionary == null)
                {
                    return null;
                }
                else
                {
                    AdviceInfo item;
                    this.Dictionary.TryGetValue( advisingDeclaration, out item );
                    return item;
                }
            }
        }
    }
}
