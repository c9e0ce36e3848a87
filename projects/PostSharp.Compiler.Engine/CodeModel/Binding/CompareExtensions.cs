namespace PostSharp.Sdk.CodeModel.Binding
{
    /// <summary>
    /// Comparisons of the binder.
    /// </summary>
    public static class CompareExtensions
    {
        /// <summary>
        /// Determines whether two byte arrays (public keys or tokens) hold the same bytes; <c>null</c> equals an empty array.
        /// </summary>
        public static bool CompareBytes( this byte[] x, byte[] y )
        {
            int xLength = x?.Length ?? 0;
            int yLength = y?.Length ?? 0;
            if ( xLength != yLength )
                return false;

            for ( int i = 0; i < xLength; i++ )
            {
                if ( x[i] != y[i] )
                    return false;
            }

            return true;
        }
    }
}
