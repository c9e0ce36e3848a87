namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// The field of a generic instance of its declaring type (written from 100's weaving callers of
    /// <c>field.GetGenericInstance( map )</c>; the work is 100's <see cref="GenericHelper"/>).
    /// </summary>
    public static class FieldGenericInstanceExtensions
    {
        public static IField GetGenericInstance( this IField field, GenericMap genericMap )
        {
            return GenericHelper.GetFieldGenericInstance( field, genericMap );
        }

        /// <summary>
        /// Gets the field of the instance of its declaring type parameterized by the type's own generic parameters (the
        /// field itself when the type is not generic), in the module of <paramref name="field"/>.
        /// </summary>
        public static IField GetCanonicalGenericInstance( this IField field )
        {
            if ( field is FieldDefDeclaration fieldDef )
            {
                return GenericHelper.GetCanonicalGenericInstance( fieldDef );
            }

            return GenericHelper.GetCanonicalGenericInstance( field.GetFieldDefinition() ).TranslateField( field.Module );
        }
    }
}
