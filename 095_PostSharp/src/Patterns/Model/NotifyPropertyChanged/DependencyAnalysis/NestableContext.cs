/*
 * Keeps a stack of context-info objects so scopes can nest. InContext pushes a new or
 * factory-built info and registers this stack as its owner. Disposing that info pops the owner's
 * top entry. Current reads the top, or null when no scope is open. Scopes must be disposed in
 * reverse order of creation, because a dispose pops the top entry, whichever info it is.
 */
using System.Collections.Generic;

namespace PostSharp.Patterns.Model.NotifyPropertyChanged.DependencyAnalysis
{
    using System;

    internal class NestableContext<TContextInfo> : INestableContext where TContextInfo : NestableContextInfo, new()
    {
        private readonly Stack<TContextInfo> contextsStack = new Stack<TContextInfo>();

        #region Context Management

        NestableContextInfo INestableContext.Pop()
        {
            return Pop();
        }

        NestableContextInfo INestableContext.Current
        {
            get { return Current; }
        }

        public TContextInfo Current
        {
            // Returns null rather than throwing when the stack is empty.
            get { return this.contextsStack.Count == 0 ? default(TContextInfo) : this.contextsStack.Peek(); }
        }

        private void Push(TContextInfo context)
        {
            this.contextsStack.Push(context);
        }

        void INestableContext.Push(NestableContextInfo context)
        {
            // An info of another type throws InvalidCastException.
            this.Push((TContextInfo)context);
        }

        private TContextInfo Pop()
        {
            // Throws InvalidOperationException on an empty stack, for example when one info is
            // disposed twice.
            return this.contextsStack.Pop();
        }
        #endregion

        public TContextInfo InContext(Func<TContextInfo> factory = null)
        {
            var contextInfo = factory == null ? new TContextInfo() : factory();

            this.contextsStack.Push(contextInfo);
            contextInfo.RegisterOwner(this);

            return contextInfo;
        }
    }


    internal abstract class NestableContextInfo : IDisposable
    {
        protected INestableContext Owner;

        internal void RegisterOwner(INestableContext owner)
        {
            Owner = owner;
        }

        public virtual void Dispose()
        {
            // An info that was never registered has no owner, so disposing it does nothing.
            this.Owner?.Pop();
        }
    }
}
