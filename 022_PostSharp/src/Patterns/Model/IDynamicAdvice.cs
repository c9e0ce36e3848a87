/*
 * An advice has an order, an identity type and disposal, and is initialized with its parent and an
 * enumerator of further advices.
 */
using System;

namespace PostSharp.Patterns.Model
{
    internal interface IDynamicAdvice : IDynamicInterfaceImplementation
    {
        T QueryInterface<T>() where T : class;

        int Order { get; }

        void Dispose();

        Type Identity { get; }

        void Initialize( IQueryInterface parent, AdviceEnumerator<IDynamicAdvice> nextAdvice );
    }
}
