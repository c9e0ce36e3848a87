/*
 * A keyed collection of advices indexed by their AdviceDeclaration. Its indexer hides the base one
 * and returns null for an absent key instead of throwing. It also returns null while the lookup
 * dictionary does not yet exist, as in an empty collection.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using PostSharp.VisualStudio.Model.Code;

namespace PostSharp.VisualStudio.Model.Aspects
{
    class AdviceInfoCollection : KeyedCollection<DeclarationInfo, AdviceInfo>
    {
        protected override DeclarationInfo GetKeyForItem(AdviceInfo item)
        {
            return item.AdviceDeclaration;
        }

        public AdviceInfo this[DeclarationInfo advisingDeclaration]
        {
            get
            {
                if (this.Dictionary == null)
                    return null;

                AdviceInfo value;
                this.Dictionary.TryGetValue(advisingDeclaration, out value);
                return value;
            }
        }
    }
}
