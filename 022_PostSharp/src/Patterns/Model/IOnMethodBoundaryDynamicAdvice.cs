/*
 * Advice for a method join point at a given object access level; the payload is passed by ref.
 */
using PostSharp.Patterns.DynamicAdvising;

namespace PostSharp.Patterns.Model
{
    internal interface IOnMethodBoundaryDynamicAdvice : IDynamicAdvice, IDynamicInterfaceImplementation
    {
        void OnMethodBoundary( ObjectAccessLevel objectAccessLevel, JoinPointKind joinPointKind,ref object payload );
    }
}
