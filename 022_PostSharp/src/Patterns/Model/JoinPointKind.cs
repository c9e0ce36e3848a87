/*
 * Method join points are entry, success, exception and resume.
 */
namespace PostSharp.Patterns.Model
{
    internal enum JoinPointKind
    {
        OnEntry,
        OnSuccess,
        OnException,
        OnResume
    }
}
