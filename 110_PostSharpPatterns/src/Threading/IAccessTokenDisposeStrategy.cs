/*
 * Declares one operation for disposing a caller's ConcurrentAccessToken.
 */
namespace PostSharp.Patterns.Threading
{
    interface IAccessTokenDisposeStrategy
    {
        /// <summary>
        /// Through ref, an implementation may overwrite the caller's token variable.
        /// </summary>
        void DisposeToken(ref ConcurrentAccessToken token);
    }
}
