namespace PostSharp.Patterns.Threading
{
    using PostSharp.Extensibility;
    using PostSharp.Patterns.Model;
    using PostSharp.Reflection;

    /// <summary>
    /// Annotates a method as a yielder on the thread exclusive lock and releases the locks if
    /// the thread has acquired a lock.
    /// </summary>
    public class YielderAttribute : AccessLevelAttribute
    {
        internal override ObjectAccessLevel AccessLevel
        {
            get => ObjectAccessLevel.Yielder;
        }
    }
}
