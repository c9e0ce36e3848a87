/*
 * ExpressionCollection holds Expression items in a Collection<Expression> that can be frozen; once
 * sealed, each mutating override throws InvalidOperationException. The internal constructor wraps
 * the given list and seals it at once, while the public constructor starts writable until Seal is
 * called. The explicit IList<IExpression> view is always read-only: its mutators throw
 * NotSupportedException, and its lookups cast to Expression, treating any other IExpression as
 * absent.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace PostSharp.Sdk.CodeModel.Syntax
{
    /// <summary>
    /// Represents a collection of <see cref="Expression"/>. It extends <see cref="Collection{T}"/> but is read-only.
    /// </summary>
    public sealed class ExpressionCollection : Collection<Expression>, IList<Reflection.Syntax.IExpression>
    {
        /// <summary>
        /// Starts false, and nothing clears it once Seal sets it, so a sealed collection stays
        /// frozen.
        /// </summary>
        private bool isReadOnly;

        /// <summary>
        /// Initializes a new instance of the <see cref="ExpressionCollection"/> class.
        /// </summary>
        public ExpressionCollection()
        {
        }

        internal ExpressionCollection(IList<Expression> items)
            : base(items)
        {
            // Sealing here makes a collection built from an existing list reject any later change
            // made through the Collection API.
            this.Seal();
        }

        #region IList<Expression> Members

        internal void Seal()
        {
            this.isReadOnly = true;
        }


        /// <summary>
        /// Collection&lt;T&gt; routes Add and Insert here, Remove and RemoveAt to RemoveItem, the
        /// indexer setter to SetItem and Clear to ClearItems, so these four checks guard every
        /// public mutation.
        /// </summary>
        protected override void InsertItem(int index, Expression item)
        {
            if (this.isReadOnly)
                throw new InvalidOperationException();
            base.InsertItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            if (this.isReadOnly)
                throw new InvalidOperationException();
            base.RemoveItem(index);
        }

        protected override void SetItem(int index, Expression item)
        {
            if (this.isReadOnly)
                throw new InvalidOperationException();
            base.SetItem(index, item);
        }

        protected override void ClearItems()
        {
            if (this.isReadOnly)
                throw new InvalidOperationException();
            base.ClearItems();
        }

        #endregion

        IEnumerator<Reflection.Syntax.IExpression> IEnumerable<Reflection.Syntax.IExpression>.GetEnumerator()
        {
            return this.Cast<Reflection.Syntax.IExpression>().GetEnumerator();
        }

        void ICollection<Reflection.Syntax.IExpression>.Add(Reflection.Syntax.IExpression item)
        {
            throw new NotSupportedException();
        }

        bool ICollection<Reflection.Syntax.IExpression>.Contains(Reflection.Syntax.IExpression item)
        {
            Expression expression = item as Expression;
            // An IExpression that is not an Expression cannot be stored here, so the answer is
            // false without searching.
            if (expression is null)
            {
                return false;
            }

            return this.Contains(expression);
        }

        void ICollection<Reflection.Syntax.IExpression>.CopyTo(Reflection.Syntax.IExpression[] array, int arrayIndex)
        {
            // Writes Count items starting at arrayIndex; for example, Count 3 and arrayIndex 2
            // fill slots 2 to 4, and a shorter array throws IndexOutOfRangeException.
            for (int i = 0; i < this.Count; i++)
            {
                array[arrayIndex + i] = this[i];
            }
        }

        bool ICollection<Reflection.Syntax.IExpression>.Remove(Reflection.Syntax.IExpression item)
        {
            throw new NotSupportedException();
        }

        bool ICollection<Reflection.Syntax.IExpression>.IsReadOnly
        {
            // True even before Seal, because this view refuses every change.
            get { return true; }
        }

        int IList<Reflection.Syntax.IExpression>.IndexOf(Reflection.Syntax.IExpression item)
        {
            Expression expression = item as Expression;
            if (expression is null)
            {
                return -1;
            }

            return this.IndexOf(expression);
        }

        void IList<Reflection.Syntax.IExpression>.Insert(int index, Reflection.Syntax.IExpression item)
        {
            throw new NotSupportedException();
        }

        Reflection.Syntax.IExpression IList<Reflection.Syntax.IExpression>.this[int index]
        {
            get
            {
                return this[index];
            }
            set
            {
                // Refused even while the collection is unsealed.
                throw new NotSupportedException();
            }
        }
    }
}
