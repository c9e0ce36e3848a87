namespace PostSharp.Sdk.CodeModel.Binding
{
    /// <summary>
    /// Combines hash codes.
    /// </summary>
    internal static class HashCodeHelper
    {
        public static int CombineHashCodes( int h1, int h2 ) => ((h1 << 5) + h1) ^ h2;

        public static void CombineHashCodes( ref int hashCode, int value ) => hashCode = CombineHashCodes( hashCode, value );
    }
}

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Names that compilers give to generated members.
    /// </summary>
    internal static class CompilerNameExtensions
    {
        /// <summary>
        /// Gets the name of the automatic property whose backing field has the given name (<c>&lt;Name&gt;k__BackingField</c>),
        /// or <c>null</c>.
        /// </summary>
        public static string GetAutomaticPropertyName( this string fieldName )
        {
            const string suffix = ">k__BackingField";
            if ( fieldName == null || fieldName.Length <= suffix.Length + 1 || fieldName[0] != '<' || !fieldName.EndsWith( suffix, System.StringComparison.Ordinal ) )
                return null;

            return fieldName.Substring( 1, fieldName.Length - suffix.Length - 1 );
        }
    }
}
