namespace PostSharp.Frigate.Enumerators
{
    /// <summary>
    /// Finds the logical relatives (parent, children, siblings) of an activity, as done by
    /// <see cref="ActivityVirtualEnumerator"/>.
    /// </summary>
    public interface ILogicalActivityFinder
    {
    }
}
