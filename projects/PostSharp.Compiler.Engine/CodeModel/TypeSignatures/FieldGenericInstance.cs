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
    }
}
