using System.Text;
using PostSharp.Reflection;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    ///  Provides a set of extension methods that allow to get the name of a declaration.
    /// </summary>
    public static class WriteReflectionNameExtensions
    {
        /// <summary>
        /// Returns a string for debugging, as defined by <see cref="ReflectionNameOptions.None"/>.
        /// </summary>
        public static string GetReflectionName( this IWriteReflectionName declaration )
        {
            // None gives the plain debugging form with the default mapper.
            return declaration.GetReflectionName( ReflectionNameOptions.None );
        }

        /// <summary>
        /// Returns a string for debugging or for an end-user.
        /// </summary>
        public static string GetReflectionName( this IWriteReflectionName declaration, ReflectionNameOptions options )
        {
            return declaration.GetReflectionName( options, NameMapper.Default );
        }

        /// <summary>
        /// Returns a string for debugging or for an end-user.
        /// </summary>
        public static string GetReflectionName( this IWriteReflectionName declaration, ReflectionNameOptions options, NameMapper mapper )
        {
            var stringBuilder = new StringBuilder();
            declaration.WriteReflectionName( stringBuilder, options, mapper );
            return stringBuilder.ToString();
        }


        public static string GetDisplayName( this IWriteReflectionName declaration )
        {
            var builder = new StringBuilder();
            // Uses the XmlDoc form with DisplayNameMapper, so backing fields show as their
            // property and renamed declarations show their source name.
            declaration.WriteReflectionName( builder, ReflectionNameOptions.XmlDoc, DisplayNameMapper.Instance );
            return builder.ToString();
        }

        class DisplayNameMapper : NameMapper
        {
            public static readonly DisplayNameMapper Instance = new DisplayNameMapper();

            public override string GetName( INamedMetadataDeclaration declaration, ReflectionNameOptions options )
            {
                if ( declaration is IField f )
                {
                    // A null result means the field is not a property backing field, so it falls
                    // through to the general rules.
                    var propertyName = f.Name.GetAutomaticPropertyName();
                    if (propertyName != null )
                    {
                        return propertyName;
                    }
                }

                if (declaration is NamedMetadataDeclaration namedMetadataDeclaration)
                {
                    // OriginalName stays null when no non-null name was ever set through the base
                    // setter, hence the fallback to Name.
                    return namedMetadataDeclaration.OriginalName ?? namedMetadataDeclaration.Name;
                }

                // Declarations that are not NamedMetadataDeclaration get the default current name.
                return base.GetName(declaration, options);
            }
        }
    }
}
