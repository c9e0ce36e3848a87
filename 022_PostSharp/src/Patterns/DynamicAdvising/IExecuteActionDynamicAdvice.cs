using PostSharp.Patterns.Model;

namespace PostSharp.Patterns.DynamicAdvising
{
    /// <summary>
    /// An advice interface that provides the <see cref="Invoke{TResult,TAction}"/> method allowing to execute a generic <see cref="IAction{TResult}"/>
    /// within the current advice. This method is expected to be called by the advised object. See <see cref="IExecuteActionDynamicAdvice.Invoke{TResult,TAction}"/>
    /// for details.
    /// </summary>
    public interface IExecuteActionDynamicAdvice : IDynamicAdvice
    {
        TResult Invoke<TResult, TAction>( ObjectAccessLevel objectAccessLevel, AdviceEnumerator<IExecuteActionDynamicAdvice> nextAdvice, ref TAction action ) where TAction : struct, IAction<TResult>;
    }
}
