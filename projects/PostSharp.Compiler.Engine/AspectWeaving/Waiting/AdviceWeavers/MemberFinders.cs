using System;
using System.Linq;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Dependencies;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.TypeSignatures;

namespace PostSharp.Sdk.AspectWeaver.AdviceWeavers
{
    /// <summary>
    /// The lookups of the import transformations, on <see cref="IMemberFinder.TryFindMember"/>.
    /// </summary>
    internal static class MemberFinderExtensions
    {
        public static bool TryFindMethod( this IMemberFinder finder, TypeDefDeclaration targetType, ITypeSignature aspectType, out GenericMethodReference method )
        {
            finder.TryFindMember( targetType, aspectType, ImportKind.Method, out GenericMemberReference member );
            method = member as GenericMethodReference;
            return method != null;
        }

        public static bool TryFindEvent( this IMemberFinder finder, TypeDefDeclaration targetType, ITypeSignature aspectType, out GenericEventReference @event )
        {
            finder.TryFindMember( targetType, aspectType, ImportKind.Event, out GenericMemberReference member );
            @event = member as GenericEventReference;
            return @event != null;
        }

        /// <summary>
        /// Finds the property or field to import.
        /// </summary>
        public static bool TryFindMember( this IMemberFinder finder, TypeDefDeclaration targetType, ITypeSignature aspectType, out GenericMemberReference member )
        {
            return finder.TryFindMember( targetType, aspectType, ImportKind.Property | ImportKind.Field, out member );
        }

        /// <summary>
        /// Gets the position of an import relatively to the member introductions of the same aspect.
        /// </summary>
        public static AspectDependencyPosition ToAspectDependencyPosition( this ImportMemberOrder order )
        {
            return order == ImportMemberOrder.AfterIntroductions ? AspectDependencyPosition.After : AspectDependencyPosition.Before;
        }

        /// <summary>
        /// Finds, in <paramref name="targetType"/> or its ancestors (nearest first), the first member that
        /// <paramref name="find"/> gives at a level; the generic map of the reference is expressed in terms of
        /// <paramref name="targetType"/>.
        /// </summary>
        public static GenericMemberReference FindInHierarchy( TypeDefDeclaration targetType, Func<TypeDefDeclaration, GenericMap, GenericMemberReference> find )
        {
            ModuleDeclaration module = targetType.Module;
            GenericMap genericMap = targetType.GetGenericContext( GenericContextOptions.None );

            for ( TypeDefDeclaration typeDef = targetType; typeDef != null; )
            {
                GenericMemberReference member = find( typeDef, genericMap );
                if ( member != null )
                {
                    return member;
                }

                if ( typeDef.BaseType == null )
                {
                    return null;
                }

                if ( typeDef.BaseType.GetNakedType( TypeNakingOptions.None ) is GenericTypeInstanceTypeSignature genericInstance )
                {
                    genericMap = genericInstance.GetGenericContext( GenericContextOptions.None ).Translate( module ).Apply( genericMap );
                }

                typeDef = typeDef.BaseType.GetTypeDefinition();
            }

            return null;
        }
    }

    /// <summary>
    /// Finds the member to import by the names of an <c>[ImportMember]</c> advice or an
    /// <see cref="ImportMethodAdviceInstance"/> (tried in order), in the target type or its ancestors. A method must
    /// take as many parameters as the <c>Invoke</c> method of the delegate type of the aspect field.
    /// </summary>
    internal sealed class NamedMemberFinder : IMemberFinder
    {
        private readonly IImportMemberAdviseProperties properties;
        private readonly FieldDefDeclaration aspectField;

        public NamedMemberFinder( IImportMemberAdviseProperties properties, FieldDefDeclaration aspectField )
        {
            this.properties = properties;
            this.aspectField = aspectField;
        }

        public bool TryFindMember( TypeDefDeclaration targetType, ITypeSignature aspectType, ImportKind memberTypes, out GenericMemberReference location )
        {
            location = null;

            foreach ( string name in this.properties.MemberNames )
            {
                location = MemberFinderExtensions.FindInHierarchy( targetType, ( typeDef, genericMap ) => this.FindAtLevel( typeDef, genericMap, name, memberTypes ) );
                if ( location != null )
                {
                    return true;
                }
            }

            return false;
        }

        private GenericMemberReference FindAtLevel( TypeDefDeclaration typeDef, GenericMap genericMap, string name, ImportKind memberTypes )
        {
            if ( (memberTypes & ImportKind.Method) != 0 )
            {
                MethodDefDeclaration invokeMethod = this.aspectField.FieldType.GetTypeDefinition().Methods.GetByName( "Invoke" ).FirstOrDefault();
                int parameterCount = invokeMethod?.Parameters.Count ?? -1;

                MethodDefDeclaration method = typeDef.Methods.GetByName( name ).FirstOrDefault( m => parameterCount < 0 || m.Parameters.Count == parameterCount );
                if ( method != null )
                {
                    return new GenericMethodReference( method, genericMap );
                }
            }

            if ( (memberTypes & ImportKind.Property) != 0 )
            {
                PropertyDeclaration property = typeDef.Properties.GetByName( name ).FirstOrDefault();
                if ( property != null )
                {
                    return new GenericPropertyReference( property, genericMap );
                }
            }

            if ( (memberTypes & ImportKind.Field) != 0 )
            {
                FieldDefDeclaration field = typeDef.Fields.GetByName( name );
                if ( field != null )
                {
                    return new GenericFieldReference( field, genericMap );
                }
            }

            if ( (memberTypes & ImportKind.Event) != 0 )
            {
                EventDeclaration @event = typeDef.Events.GetByName( name );
                if ( @event != null )
                {
                    return new GenericEventReference( @event, genericMap );
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Finds the field or property that an <see cref="ImportLocationAdviceInstance"/> names: the member of that name
    /// and kind declared by the type (the target type or an ancestor) that declares the location.
    /// </summary>
    internal sealed class LocationMemberFinder : IMemberFinder, IImportMemberAdviseProperties
    {
        private readonly LocationInfo location;

        public LocationMemberFinder( LocationInfo location )
        {
            this.location = location;
        }

        string[] IImportMemberAdviseProperties.MemberNames => new[] { this.location.Name };

        bool IImportMemberAdviseProperties.IsRequired => true;

        ImportMemberOrder IImportMemberAdviseProperties.Order => ImportMemberOrder.Default;

        public bool TryFindMember( TypeDefDeclaration targetType, ITypeSignature aspectType, ImportKind memberTypes, out GenericMemberReference location )
        {
            Type declaringType = this.location.DeclaringType;
            TypeDefDeclaration declaringTypeDef = targetType.Module.FindType( declaringType.IsGenericType ? declaringType.GetGenericTypeDefinition() : declaringType )
                                                            .GetTypeDefinition();

            location = MemberFinderExtensions.FindInHierarchy(
                targetType,
                ( typeDef, genericMap ) =>
                {
                    if ( !typeDef.Equals( declaringTypeDef ) )
                    {
                        return null;
                    }

                    switch ( this.location.LocationKind )
                    {
                        // The location binding import asks for a property: a field location is bound as a field.
                        case LocationKind.Field when (memberTypes & (ImportKind.Field | ImportKind.Property)) != 0:
                            FieldDefDeclaration field = typeDef.Fields.GetByName( this.location.Name );
                            return field == null ? null : new GenericFieldReference( field, genericMap );

                        case LocationKind.Property when (memberTypes & ImportKind.Property) != 0:
                            PropertyDeclaration property = typeDef.Properties.GetByName( this.location.Name ).FirstOrDefault();
                            return property == null ? null : new GenericPropertyReference( property, genericMap );

                        default:
                            return null;
                    }
                } );

            return location != null;
        }
    }
}
