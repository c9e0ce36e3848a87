/*
 * A list of expressions that can be frozen against change and that also presents itself as an
 * IList of IExpression. A collection made with the public constructor stays mutable until Freeze
 * is called, while the internal constructor freezes it at once. After freezing, every Collection
 * mutation path throws InvalidOperationException. The IExpression view refuses writes with
 * NotSupportedException in every state and finds only items that are Expression instances.
 */
#region

using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using PostSharp.Reflection.MethodBody;

#endregion

namespace PostSharp.Sdk.CodeModel.Syntax
{
    public sealed class ExpressionCollection : Collection<Expression>, IList<IExpression>
    {
        private bool frozen;

        public ExpressionCollection()
        {
        }

        /// <summary>
        /// The Collection&lt;T&gt; list constructor wraps the given list instead of copying it, so
        /// whoever owns that list can still change what this collection shows.
        /// </summary>
        internal ExpressionCollection(IList<Expression> items)
            : base(items)
        {
            this.Freeze();
        }

        /// <summary>
        /// Freezing is one-way: no member clears the flag.
        /// </summary>
        internal void Freeze()
        {
            this.frozen = true;
        }

        /// <summary>
        /// Add, Insert and the indexer setter of Collection&lt;T&gt; all reach these overrides, so
        /// one check per override guards every mutation path.
        /// </summary>
        protected override void InsertItem(int index, Expression item)
        {
            if (this.frozen)
            {
                throw new InvalidOperationException();
            }

            base.InsertItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            if (this.frozen)
            {
                throw new InvalidOperationException();
            }

            base.RemoveItem(index);
        }

        protected override void SetItem(int index, Expression item)
        {
            if (this.frozen)
            {
                throw new InvalidOperationException();
            }

            base.SetItem(index, item);
        }

        protected override void ClearItems()
        {
            if (this.frozen)
            {
                throw new InvalidOperationException();
            }

            base.ClearItems();
        }

        IEnumerator<IExpression> IEnumerable<IExpression>.GetEnumerator()
        {

            return this.Items.Cast<IExpression>().GetEnumerator();
        }

        void ICollection<IExpression>.Add(IExpression item)
        {

            throw new NotSupportedException();
        }

        /// <summary>
        /// An item that is not an Expression cannot be in the list, so the result is false without
        /// a search; IndexOf below returns -1 for the same reason.
        /// </summary>
        bool ICollection<IExpression>.Contains(IExpression item)
        {
            Expression typedItem = item as Expression;
            if (typedItem == null)
            {
                return false;
            }
            else
            {
                return this.Contains(typedItem);
            }
        }

        /// <summary>
        /// Element i goes to array[arrayIndex + i]; for example, three items copied at index 2 fill
        /// slots 2, 3 and 4.
        /// </summary>
        void ICollection<IExpression>.CopyTo(IExpression[] array, int arrayIndex)
        {
            for (int i = 0; i < this.Count; i++)
            {
                array[arrayIndex + i] = this[i];
            }
        }

        bool ICollection<IExpression>.Remove(IExpression item)
        {

            throw new NotSupportedException();
        }

        /// <summary>
        /// This reports read-only even before freezing, because every write through this interface
        /// throws.
        /// </summary>
        bool ICollection<IExpression>.IsReadOnly => true;

        int IList<IExpression>.IndexOf(IExpression item)
        {
            Expression typedItem = item as Expression;
            if (typedItem == null)
            {
                return -1;
            }
            else
            {
                return this.IndexOf(typedItem);
            }
        }

        void IList<IExpression>.Insert(int index, IExpression item)
        {

            throw new NotSupportedException();
        }

        IExpression IList<IExpression>.this[int index]
        {
            get => this[index];
            set => throw new NotSupportedException();
        }
    }
}
