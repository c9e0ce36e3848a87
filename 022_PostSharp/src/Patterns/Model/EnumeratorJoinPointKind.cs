/*
 * The three enumerator join points are creation, each MoveNext call, and disposal.
 */
namespace PostSharp.Patterns.Model
{
    
    internal enum EnumeratorJoinPointKind
    {
        OnEnumeratorCreating,
        OnMoveNext,
        OnEnumeratorDisposing
    }
}
