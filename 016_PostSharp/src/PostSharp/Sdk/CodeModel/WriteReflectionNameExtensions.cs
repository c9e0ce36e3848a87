/*
 * Builds reflection-style names of declarations into a string, either with a caller-chosen name
 * mapper or, for display, with a mapper that prefers automatic-property and original names. Each
 * overload funnels into WriteReflectionName on a fresh StringBuilder.
 */
using System.Text;
using PostSharp.Reflection;

namespace PostSharp.Sdk.CodeModel
{
    public static class WriteReflectionNameExtensions
    {
        public static string GetReflectionName( this IWriteReflectionName declaration )
        {
            return GetReflectionName( declaration, ReflectionNameOptions.None );
        }

        /// <summary>
        /// Without a mapper, names come from NameMapper.Default, which writes each declaration's
        /// Name as is.
        /// </summary>
        public static string GetReflectionName(this IWriteReflectionName declaration, ReflectionNameOptions options )
        {
            return GetReflectionName( declaration, options, NameMapper.Default );
        }

            public static string GetReflectionName(this IWriteReflectionName declaration, ReflectionNameOptions options, NameMapper mapper)
        {
            StringBuilder builder = new StringBuilder();
            declaration.WriteReflectionName( builder, options, mapper );
            return builder.ToString();
        }

        public static string GetDisplayName(this IWriteReflectionName declaration)
        {
            StringBuilder builder = new StringBuilder();
            // Display names use XmlDoc formatting and the display mapper below.
            declaration.WriteReflectionName( builder, ReflectionNameOptions.XmlDoc, DisplayNameMapper.Instance );
            return builder.ToString();
        }

        class DisplayNameMapper : NameMapper
        {
            public static readonly DisplayNameMapper Instance  = new DisplayNameMapper();

            /// <summary>
            /// Checks in order: a field whose name yields an automatic property name gives that
            /// name; a NamedMetadataDeclaration gives OriginalName, or Name when OriginalName is
            /// null; anything else falls back to Name.
            /// </summary>
            public override string GetName(INamedMetadataDeclaration declaration, ReflectionNameOptions options)
            {
                IField field = declaration as IField;
                if ( field != null )
                {
                    string automaticPropertyName = field.Name.GetAutomaticPropertyName();
                    if (automaticPropertyName != null)
                        return automaticPropertyName;
                }

                NamedMetadataDeclaration declaration2 = declaration as NamedMetadataDeclaration;
                if ( declaration2 != null )
                    return declaration2.OriginalName ?? declaration2.Name;

                return base.GetName(declaration, options);
            }
        }
    }
}
