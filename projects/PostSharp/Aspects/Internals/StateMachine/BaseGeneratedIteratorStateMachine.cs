using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;

namespace PostSharp.Aspects.Internals.StateMachine
{
    /// <summary>
    /// Base of the iterator state machine that the weaver generates for a method returning <see cref="IEnumerable{T}"/>
    /// or <see cref="IEnumerator{T}"/> (or their non-generic forms) when a state-machine-aware aspect applies to it. The
    /// generated class keeps the instance and the arguments of the call, overrides <see cref="CreateCopy"/> and one of
    /// the target-method calls (which run a copy of the method's original body), and implements <see cref="MoveNext"/>
    /// around <see cref="MoveNextTarget"/> with the aspect's advices. The weaver reads the fields <c>yieldValue</c>,
    /// <c>state</c> and <c>isDisposing</c> by name.
    /// </summary>
    /// <typeparam name="T">Type of the enumerated elements (<see cref="object"/> for the non-generic forms).</typeparam>
    [DebuggerNonUserCode]
    public abstract class BaseGeneratedIteratorStateMachine<T> : IEnumerable<T>, IEnumerator<T>
    {
        /// <summary>The element of the current step.</summary>
        protected T yieldValue;

        /// <summary>-2: an enumerable not enumerated yet; 0: enumerating; -1: finished.</summary>
        protected int state;

        /// <summary>Non-zero while <see cref="Dispose"/> runs.</summary>
        protected int isDisposing;

        private readonly int initialThreadId;
        private IEnumerator target;

        protected BaseGeneratedIteratorStateMachine()
        {
            this.state = -2;
            this.initialThreadId = Environment.CurrentManagedThreadId;
        }

        /// <inheritdoc />
        public abstract bool MoveNext();

        /// <summary>Creates a state machine for the same call (instance and arguments), for another enumeration.</summary>
        protected abstract BaseGeneratedIteratorStateMachine<T> CreateCopy();

        /// <summary>Calls the original body of a method that returns an enumerable.</summary>
        protected virtual IEnumerable CallTargetEnumerableMethod() => null;

        /// <summary>Calls the original body of a method that returns an enumerator (by default, enumerates the enumerable).</summary>
        protected virtual IEnumerator CallTargetEnumeratorMethod() => this.CallTargetEnumerableMethod()?.GetEnumerator();

        /// <summary>
        /// Advances the enumerator of the original body (calling it first): <c>true</c> with <see cref="yieldValue"/> set to
        /// the element, or <c>false</c> when the enumeration is finished.
        /// </summary>
        protected bool MoveNextTarget()
        {
            if ( this.state == -1 )
            {
                return false;
            }

            if ( this.target == null )
            {
                this.state = 0;
                this.target = this.CallTargetEnumeratorMethod();
            }

            if ( this.target != null && this.target.MoveNext() )
            {
                this.yieldValue = (T) this.target.Current;
                return true;
            }

            this.state = -1;
            this.yieldValue = default;
            return false;
        }

        /// <inheritdoc />
        public T Current => this.yieldValue;

        object IEnumerator.Current => this.yieldValue;

        /// <inheritdoc />
        public IEnumerator<T> GetEnumerator()
        {
            if ( this.state == -2 && this.initialThreadId == Environment.CurrentManagedThreadId )
            {
                this.state = 0;
                return this;
            }

            BaseGeneratedIteratorStateMachine<T> copy = this.CreateCopy();
            copy.state = 0;
            return copy;
        }

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();

        /// <summary>Not supported, as by the iterators compilers generate.</summary>
        public void Reset() => throw new NotSupportedException();

        /// <summary>Disposes the enumerator of the original body (which runs its <c>finally</c> blocks) and finishes.</summary>
        public void Dispose()
        {
            if ( this.isDisposing != 0 )
            {
                return;
            }

            this.isDisposing = 1;
            try
            {
                ( this.target as IDisposable )?.Dispose();
            }
            finally
            {
                this.state = -1;
                this.isDisposing = 0;
            }
        }
    }
}
