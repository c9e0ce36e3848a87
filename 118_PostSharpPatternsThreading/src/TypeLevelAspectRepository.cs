/*
 * Hands out at most one aspect per root type. It walks up the base chain while each parent stays
 * in the type's assembly, and calls the factory only the first time a root is seen.
 */
namespace PostSharp.Patterns.Threading
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using PostSharp.Aspects;
    using PostSharp.Extensibility;
    using PostSharp.Reflection;
    using PostSharp.Serialization;

    internal sealed class TypeLevelAspectRepository : IAspect
    {
        private readonly HashSet<Type> aspects = new HashSet<Type>();

        public AspectInstance GetAspect( Type type, Func<Type, AspectInstance> createAspect )
        {
            var assembly = ReflectionApiWrapper.GetAssembly( type );

            var baseType = type;

            while ( true )
            {
                var parentType = ReflectionApiWrapper.GetBaseType( baseType );

                // A closed generic parent is reduced to its definition, so Base<int> and
                // Base<string> both map to Base<>.
                if ( ReflectionApiWrapper.IsGenericType( parentType ) && !ReflectionApiWrapper.IsGenericTypeDefinition( parentType ) )
                {
                    parentType = parentType.GetGenericTypeDefinition();
                }

                if ( parentType == null || ReflectionApiWrapper.GetAssembly( parentType ) != assembly )
                {
                    break;
                }

                baseType = parentType;
            }

            // The set lives across calls, so a later type with the same root gets null instead of
            // a second aspect.
            if ( !this.aspects.Contains( baseType ) )
            {
                this.aspects.Add( baseType );

                return createAspect( baseType );
            }
            else
            {
                return null;
            }
        }
    }
}
