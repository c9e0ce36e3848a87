/*
 * Keeps a stack of context info objects per instance so code can enter nested scopes with using.
 * InContext pushes a new or factory-built info and registers this context as its owner, and
 * disposing that info pops the stack. Current peeks at the innermost info, or returns null when
 * the stack is empty. The non-generic INestableContext members let an info pop its owner without
 * knowing the owner's type argument.
 */
using System;
using System.Collections.Generic;

namespace PostSharp.Patterns.Model.NotifyPropertyChanged.DependencyAnalysis
{
#pragma warning disable 693 // allow generic arguments to mismatch those of ancestors

    internal class NestableContext<TContextInfo> : INestableContext where TContextInfo : NestableContextInfo, new()
    {
        NestableContextInfo INestableContext.Pop()
        {
            return this.Pop();
        }

        private readonly Stack<TContextInfo> contextsStack = new Stack<TContextInfo>();

        public TContextInfo Current
        {
            get
            {
                if (this.contextsStack.Count == 0)
                    return null;
                else
                    return contextsStack.Peek();
            }
        }

        NestableContextInfo INestableContext.Current => this.Current;

        private void Push(TContextInfo context)
        {
            this.contextsStack.Push(context);
        }

        void INestableContext.Push(NestableContextInfo context)
        {
            // A context info of any other type than TContextInfo makes this cast throw
            // InvalidCastException.
            this.Push((TContextInfo) context);
        }

        private TContextInfo Pop()
        {
            // Popping an empty stack throws InvalidOperationException from Stack.
            return this.contextsStack.Pop();
        }

        public TContextInfo InContext(Func<TContextInfo> factory = null)
        {
            var context = factory == null ? new TContextInfo() : factory();
            this.contextsStack.Push(context);
            // The owner is registered only after the push, so Dispose always pops a stack that
            // holds this info.
            context.RegisterOwner(this);
            return context;
        }
    }
    #pragma warning restore 693

    internal abstract class NestableContextInfo : IDisposable
    {
        protected INestableContext Owner;

        internal void RegisterOwner(INestableContext owner)
        {
            Owner = owner;
        }

        public virtual void Dispose()
        {
            // An info that was never registered through InContext has no owner, so disposing it
            // does nothing. Pop removes whatever is on top, so nested infos must be disposed in
            // reverse order.
            if (Owner != null)
            {
                this.Owner.Pop();
            }
        }
    }
}
