using PostSharp.Reflection;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Tells whether types and members can be reached from other code: from a given type (an introduced member
    /// calling a method or carrying a custom attribute), from other assemblies, or from anywhere in their assembly
    /// (written from 100's callers: the introductions, imports, serializers, type initialization and module initializers).
    /// </summary>
    public static class VisibilityHelper
    {
        /// <summary>
        /// Determines whether code of <paramref name="fromType"/> can access <paramref name="member"/> (a type or a
        /// member of a type): the member and every type that declares it must be accessible from there.
        /// </summary>
        public static bool IsVisible( IMember member, TypeDefDeclaration fromType )
        {
            bool sameAssembly = IsInAssemblyOf( member, fromType );
            for ( IMember cursor = member; cursor != null; cursor = cursor.DeclaringType )
            {
                if ( !IsAccessible( cursor.Visibility, cursor.DeclaringType, fromType, sameAssembly ) )
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Determines whether a type can be reached from other assemblies (public, or nested in such a type as public or
        /// protected).
        /// </summary>
        public static bool IsExternallyVisible( IType type )
        {
            for ( IType cursor = type; cursor != null; cursor = cursor.DeclaringType )
            {
                switch ( cursor.Visibility )
                {
                    case Visibility.Public:
                    case Visibility.Family:
                    case Visibility.FamilyOrAssembly:
                        break;

                    default:
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Determines whether a type or member is public, and every type that declares it too.
        /// </summary>
        public static bool IsPublic( IMember member )
        {
            for ( IMember cursor = member; cursor != null; cursor = cursor.DeclaringType )
            {
                if ( cursor.Visibility != Visibility.Public )
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Determines whether a type or member can be reached from anywhere in its assembly (public or internal, and
        /// every type that declares it too).
        /// </summary>
        public static bool IsPublicOrInternal( IMember member )
        {
            for ( IMember cursor = member; cursor != null; cursor = cursor.DeclaringType )
            {
                switch ( cursor.Visibility )
                {
                    case Visibility.Public:
                    case Visibility.Assembly:
                    case Visibility.FamilyOrAssembly:
                        break;

                    default:
                        return false;
                }
            }

            return true;
        }

        private static bool IsAccessible( Visibility visibility, IType container, TypeDefDeclaration fromType, bool sameAssembly )
        {
            switch ( visibility )
            {
                case Visibility.Public:
                    return true;

                case Visibility.Assembly:
                    return sameAssembly;

                case Visibility.FamilyOrAssembly:
                    return sameAssembly || IsInFamily( fromType, container );

                case Visibility.FamilyAndAssembly:
                    return sameAssembly && IsInFamily( fromType, container );

                case Visibility.Family:
                    return IsInFamily( fromType, container );

                default:
                    return IsWithin( fromType, container );
            }
        }

        // Code of a type reaches the protected members of its base types, also from the types nested in it.
        private static bool IsInFamily( TypeDefDeclaration fromType, IType container )
        {
            if ( container == null )
                return false;

            for ( TypeDefDeclaration cursor = fromType; cursor != null; cursor = cursor.DeclaringType )
            {
                if ( cursor.IsDerivedFrom( container ) )
                    return true;
            }

            return false;
        }

        // Code of a type reaches the private members of the types it is nested in.
        private static bool IsWithin( TypeDefDeclaration fromType, IType container )
        {
            TypeDefDeclaration containerDef = container?.GetTypeDefinition( BindingOptions.DontThrowException );
            if ( containerDef == null )
                return false;

            for ( TypeDefDeclaration cursor = fromType; cursor != null; cursor = cursor.DeclaringType )
            {
                if ( cursor == containerDef )
                    return true;
            }

            return false;
        }

        private static bool IsInAssemblyOf( IMember member, TypeDefDeclaration fromType )
        {
            IType type = member as IType ?? member.DeclaringType;
            TypeDefDeclaration definition = type?.GetTypeDefinition( BindingOptions.DontThrowException );
            if ( definition == null )
                return false;

            return definition.Module == fromType.Module ||
                   (definition.Module?.Assembly != null && ReferenceEquals( definition.Module.Assembly, fromType.Module?.Assembly ));
        }
    }
}
