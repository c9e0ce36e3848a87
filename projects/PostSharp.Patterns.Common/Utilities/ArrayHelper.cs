namespace PostSharp.Patterns.Utilities
{
    /// <summary>
    /// Array helpers.
    /// </summary>
    public static class ArrayHelper
    {
        /// <summary>
        /// Gets an empty array, one instance per element type.
        /// </summary>
        public static T[] Empty<T>() => EmptyArray<T>.Instance;

        private static class EmptyArray<T>
        {
            public static readonly T[] Instance = new T[0];
        }
    }
}
