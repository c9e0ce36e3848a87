/*
 * Declares a generic delegate that receives its argument by reference and returns a result.
 */
namespace PostSharp.Patterns.Model
{
    /// <summary>
    /// Because arg is passed by ref, the callee can replace the caller's value.
    /// </summary>
    delegate TResult ExecuteWithAdviceDelegate<TArg,TResult>(ref TArg arg);
}
