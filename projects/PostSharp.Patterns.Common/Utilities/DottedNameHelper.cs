namespace PostSharp.Patterns.Utilities
{
    /// <summary>
    /// Splits dotted names (namespaces, source names).
    /// </summary>
    public static class DottedNameHelper
    {
        /// <summary>
        /// Splits a dotted name into its last segment and the part before it (<c>null</c> if there is none).
        /// </summary>
        public static void Split( string fullName, out string shortName, out string parentName )
        {
            if ( fullName == null )
            {
                shortName = null;
                parentName = null;
                return;
            }

            var lastDot = fullName.LastIndexOf( '.' );

            if ( lastDot >= 0 )
            {
                shortName = fullName.Substring( lastDot + 1 );
                parentName = fullName.Substring( 0, lastDot );
            }
            else
            {
                shortName = fullName;
                parentName = null;
            }
        }
    }
}
