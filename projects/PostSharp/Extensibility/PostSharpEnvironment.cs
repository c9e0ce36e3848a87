namespace PostSharp.Extensibility
{
    /// <summary>
    /// Tells code of the runtime library and of aspects whether it runs inside the weaver, and which project the
    /// weaver builds.
    /// </summary>
    public static class PostSharpEnvironment
    {
        /// <summary>
        /// Gets the project being built, or <c>null</c> outside the weaver. The weaver sets it.
        /// </summary>
        public static IProject CurrentProject { get; internal set; }

        /// <summary>
        /// Gets whether the code runs inside the weaver.
        /// </summary>
        public static bool IsPostSharpRunning => CurrentProject != null;

        /// <summary>
        /// Gets the environment of the weaver in the form that older aspects use, or <c>null</c> outside the weaver.
        /// </summary>
        public static IPostSharpEnvironment Current => IsPostSharpRunning ? Environment.Instance : null;

        private sealed class Environment : IPostSharpEnvironment
        {
            public static readonly Environment Instance = new Environment();

            public IProject CurrentProject => PostSharpEnvironment.CurrentProject;
        }
    }

    /// <summary>
    /// The weaver's environment (see <see cref="PostSharpEnvironment.Current"/>).
    /// </summary>
    public interface IPostSharpEnvironment
    {
        IProject CurrentProject { get; }
    }
}
