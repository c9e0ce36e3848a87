/*
 * Reports whether a state machine is async or an iterator; only these two kinds count as
 * semantically advised by diagnostics.
 */
using PostSharp.Reflection;
using PostSharp.Sdk.Extensibility.Compilers;

namespace PostSharp.Patterns.Diagnostics.Weaver.Logging
{
    internal static class StateMachineInfoExtensions
    {
        internal static bool IsSemanticallyAdvisedByDiagnostics(this StateMachineInfo stateMachineInfo)
            => stateMachineInfo.Kind is StateMachineKind.Async or StateMachineKind.Iterator;
    }
}
