namespace System.Xml
{
    /// <summary>
    /// Utility class used by Xml parser.
    /// </summary>
    static class Ref
    {
        /// <summary>
        /// Compares by value through the string operator, so two nulls are equal.
        /// </summary>
        public static bool Equal( string strA, string strB )
        {
            return strA == strB;
        }

        public static void Equals( object objA, object objB )
        {
        }
    }
}
