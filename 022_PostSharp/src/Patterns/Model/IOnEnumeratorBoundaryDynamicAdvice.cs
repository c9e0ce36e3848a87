/*
 * Advice for an enumerator join point; its payload is passed by ref, so the advice may replace it.
 */
using PostSharp.Patterns.DynamicAdvising;

namespace PostSharp.Patterns.Model
{
    internal interface IOnEnumeratorBoundaryDynamicAdvice : IDynamicAdvice, IDynamicInterfaceImplementation
    {
        void OnEnumeratorBoundary( EnumeratorJoinPointKind joinPointKind,ref object payload );
    }
}
