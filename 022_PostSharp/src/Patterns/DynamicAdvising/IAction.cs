/*
 * An action yielding a result; advices take it as a struct by ref, which avoids boxing.
 */
namespace PostSharp.Patterns.DynamicAdvising
{
    public interface IAction<TResult>
    {
        TResult Execute();
    }





}
