/*
 * Searches a chain of dynamic advices linked by Next for the first of the requested type.
 */
namespace PostSharp.Patterns.Model
{
    static class DynamicAdviceExtensions
    {
        public static T Get<T>( this IDynamicAdvice dynamicAdvice )
            where T : class
        {
            // Checks this advice, then recurses; null if none match.
            if ( dynamicAdvice is T t ) return t;
            else if ( dynamicAdvice.Next != null ) return dynamicAdvice.Next.Get<T>();
            else return null;
        }
    }
}
