using System;
using System.Collections.Generic;
using PostSharp.Sdk.CodeModel.TypeSignatures;

namespace PostSharp.Sdk.CodeModel
{
    // Property and event lookup with the generic binding of the declaring type, as 100's introduction transformations,
    // annotation values and compiler adapters call it (the same walk as FindField).
    public sealed partial class TypeDefDeclaration
    {
        /// <summary>
        /// Finds the property of a name (and, when <paramref name="parameterTypes"/> is given, of these index parameter
        /// types, seen from this type) in this type or its base types, with the map that binds the generic parameters of
        /// the type that declares it in terms of the generic parameters of this type; <c>null</c> if there is none.
        /// </summary>
        public GenericPropertyReference FindProperty( string name, IList<ITypeSignature> parameterTypes = null )
            => this.FindMember( type => type.Properties.GetByName( name ),
                                ( property, map ) => parameterTypes == null || ParametersMatch( property, map, parameterTypes ),
                                ( property, map ) => new GenericPropertyReference( property, map ) );

        /// <summary>
        /// Finds the event of a name in this type or its base types, with the map that binds the generic parameters of
        /// the type that declares it in terms of the generic parameters of this type; <c>null</c> if there is none.
        /// </summary>
        public GenericEventReference FindEvent( string name )
            => this.FindMember( type => type.Events.GetByName( name ) is EventDeclaration @event ? new[] { @event } : new EventDeclaration[0], ( @event, map ) => true, ( @event, map ) => new GenericEventReference( @event, map ) );

        /// <summary>
        /// Gets the name of the type without its namespace and without the number of generic parameters that the
        /// metadata name ends with (<c>IEnumerable</c> for <c>System.Collections.Generic.IEnumerable`1</c>).
        /// </summary>
        public string ShortName
        {
            get
            {
                string name = this.Name;
                if ( this.DeclaringType == null )
                    name = name.Substring( name.LastIndexOf( '.' ) + 1 );

                int tick = name.IndexOf( '`' );
                return tick < 0 ? name : name.Substring( 0, tick );
            }
        }

        private TReference FindMember<TMember, TReference>( Func<TypeDefDeclaration, IEnumerable<TMember>> getCandidates,
                                                            Func<TMember, GenericMap, bool> matches,
                                                            Func<TMember, GenericMap, TReference> createReference )
            where TReference : class
        {
            ModuleDeclaration module = this.Module;
            GenericMap map = new GenericMap( module, module.Cache.GetGenericParameterArray( this.GenericParameters.Count, GenericParameterKind.Type ) );
            HashSet<TypeDefDeclaration> seen = new HashSet<TypeDefDeclaration>();

            for ( TypeDefDeclaration type = this; type != null && seen.Add( type ); )
            {
                foreach ( TMember member in getCandidates( type ) )
                {
                    if ( matches( member, map ) )
                        return createReference( member, map );
                }

                if ( type.BaseType == null )
                    break;

                ITypeSignature boundBase = type.BaseType.MapGenericArguments( map ).GetNakedType( TypeNakingOptions.IgnoreModifiers );
                type = boundBase.GetTypeDefinition( BindingOptions.DontThrowException );
                map = boundBase is GenericTypeInstanceTypeSignature instance
                    ? new GenericMap( module, instance.GenericArguments )
                    : new GenericMap( module, null );
            }

            return null;
        }

        private static bool ParametersMatch( PropertyDeclaration property, GenericMap map, IList<ITypeSignature> parameterTypes )
        {
            if ( property.Parameters.Count != parameterTypes.Count )
                return false;

            for ( int i = 0; i < parameterTypes.Count; i++ )
            {
                if ( !MemberLookup.TypeMatches( property.Parameters[i].MapGenericArguments( map ), parameterTypes[i] ) )
                    return false;
            }

            return true;
        }
    }
}
