/*
 * Records one advice declaration, the aspect classes it is linked to and the join points it
 * applies at, plus a collection that finds an advice by its declaration. JoinPointInfo.Unload
 * calls Unload once the advice's last join point is removed. Unload then detaches this advice from
 * the Advices collection of each linked aspect class.
 */
using System.Collections.Generic;
using PostSharp.VisualStudio.Model.Code;
using System.Collections.ObjectModel;

namespace PostSharp.VisualStudio.Model.Aspects
{
    class AdviceInfo
    {
        public DeclarationInfo AdviceDeclaration { get; private set; }


        public AspectClassInfoCollection AspectClasses { get; private set; }

        public JoinPointInfoCollection JoinPoints { get; private set; }

        public AdviceInfo(DeclarationInfo advisingDeclaration)
        {   
            this.AspectClasses = new AspectClassInfoCollection();
            this.JoinPoints = new JoinPointInfoCollection();
            this.AdviceDeclaration = advisingDeclaration;
        }


        /// <summary>
        /// Only removes this advice from the aspect classes' collections; its own AspectClasses and
        /// JoinPoints stay as they are.
        /// </summary>
        internal void Unload()
        {
            foreach (AspectClassInfo aspectClassInfo in AspectClasses)
            {
                aspectClassInfo.Advices.Remove( this );
            }
        }

        public override string ToString()
        {
            return "Advice:" + this.AdviceDeclaration.ToString();
        }
    }


    class AdviceInfoCollection : KeyedCollection<DeclarationInfo, AdviceInfo>
    {
        protected override DeclarationInfo GetKeyForItem( AdviceInfo item )
        {
            return item.AdviceDeclaration;
        }

        public new AdviceInfo this[DeclarationInfo advisingDeclaration]
        {
            get
            {
                // KeyedCollection builds its lookup dictionary when the first item is added, so an
                // empty collection has none and the lookup returns null.
                if (Dictionary == null)
                {
                    return null;
                }
                else
                {
                    AdviceInfo ai;
                    // Unlike the base indexer, an unknown declaration yields null instead of a
                    // KeyNotFoundException.
                    this.Dictionary.TryGetValue(advisingDeclaration, out ai);
                    return ai;
                }
            }
        }

    }
}
