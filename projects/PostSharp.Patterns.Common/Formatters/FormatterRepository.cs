using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;

namespace PostSharp.Patterns.Formatters
{
    /// <summary>
    /// Holds the formatters of a formatting role (<typeparamref name="TRole"/>) and chooses the formatter of a type:
    /// one registered for the type itself, else one registered for a generic type definition that the type is or
    /// implements (e.g. <c>IEnumerable&lt;&gt;</c>), else a built-in formatter (strings, integers, nullable values,
    /// <see cref="IFormattable"/> objects), else <see cref="DefaultFormatter{TRole,TValue}"/>.
    /// </summary>
    /// <typeparam name="TRole">The formatting role.</typeparam>
    public class FormatterRepository<TRole>
        where TRole : FormattingRole, new()
    {
        private static readonly object sync = new object();
        private static readonly Dictionary<Type, IFormatter> registeredFormatters = new Dictionary<Type, IFormatter>();
        private static readonly List<KeyValuePair<Type, Type>> registeredGenericFormatters = new List<KeyValuePair<Type, Type>>();
        private static readonly ConcurrentDictionary<Type, IFormatter> cache = new ConcurrentDictionary<Type, IFormatter>();

        protected FormatterRepository()
        {
        }

        /// <summary>
        /// Gets the instance of the role.
        /// </summary>
        public static TRole Role { get; } = new TRole();

        /// <summary>
        /// Gets the formatter of values of type <typeparamref name="T"/>.
        /// </summary>
        public static IFormatter<T> Get<T>() => (IFormatter<T>) Get( typeof(T) );

        /// <summary>
        /// Gets the formatter of values of a given type.
        /// </summary>
        public static IFormatter Get( Type type )
        {
            if ( type == null )
            {
                throw new ArgumentNullException( nameof(type) );
            }

            return cache.GetOrAdd( type, CreateFormatter );
        }

        /// <summary>
        /// Registers the formatter of values of type <typeparamref name="T"/>.
        /// </summary>
        public static void Register<T>( IFormatter<T> formatter )
        {
            if ( formatter == null )
            {
                throw new ArgumentNullException( nameof(formatter) );
            }

            lock ( sync )
            {
                registeredFormatters[typeof(T)] = formatter;
                cache.Clear();
            }
        }

        /// <summary>
        /// Registers a generic formatter for the types that are or implement a generic type definition. The formatter
        /// type takes the role as its first generic argument and the arguments of the generic type after it, and
        /// formats values of the constructed generic type.
        /// </summary>
        /// <param name="genericType">A generic type definition, e.g. <c>typeof(IEnumerable&lt;&gt;)</c>.</param>
        /// <param name="formatterType">A generic formatter type definition, e.g. <c>typeof(CollectionFormatter&lt;,&gt;)</c>.</param>
        public static void Register( Type genericType, Type formatterType )
        {
            if ( genericType == null )
            {
                throw new ArgumentNullException( nameof(genericType) );
            }

            if ( formatterType == null )
            {
                throw new ArgumentNullException( nameof(formatterType) );
            }

            if ( !genericType.IsGenericTypeDefinition || !formatterType.IsGenericTypeDefinition ||
                 formatterType.GetGenericArguments().Length != genericType.GetGenericArguments().Length + 1 )
            {
                throw new ArgumentException( "Both types must be generic type definitions, and the formatter must have one more generic parameter (the role)." );
            }

            lock ( sync )
            {
                registeredGenericFormatters.RemoveAll( p => p.Key == genericType );
                registeredGenericFormatters.Add( new KeyValuePair<Type, Type>( genericType, formatterType ) );
                cache.Clear();
            }
        }

        private static IFormatter CreateFormatter( Type type )
        {
            lock ( sync )
            {
                if ( registeredFormatters.TryGetValue( type, out var formatter ) )
                {
                    return formatter;
                }

                var builtIn = GetBuiltInFormatter( type );

                if ( builtIn != null )
                {
                    return builtIn;
                }

                for ( var i = registeredGenericFormatters.Count - 1; i >= 0; i-- )
                {
                    var genericType = registeredGenericFormatters[i].Key;
                    var constructedType = FindConstructedType( type, genericType );

                    if ( constructedType != null )
                    {
                        var arguments = new List<Type> { typeof(TRole) };
                        arguments.AddRange( constructedType.GetGenericArguments() );
                        var genericFormatter = (IFormatter) Activator.CreateInstance(
                            registeredGenericFormatters[i].Value.MakeGenericType( arguments.ToArray() ) );

                        return Convert( type, constructedType, genericFormatter );
                    }
                }

                if ( typeof(IFormattable).IsAssignableFrom( type ) )
                {
                    return (IFormatter) Activator.CreateInstance( typeof(FormattableFormatter<,>).MakeGenericType( type, typeof(TRole) ) );
                }

                return (IFormatter) Activator.CreateInstance( typeof(DefaultFormatter<,>).MakeGenericType( typeof(TRole), type ) );
            }
        }

        private static IFormatter GetBuiltInFormatter( Type type )
        {
            if ( type == typeof(string) )
            {
                return StringFormatter.Instance;
            }

            if ( type == typeof(int) )
            {
                return Int32Formatter.Instance;
            }

            if ( type == typeof(long) )
            {
                return Int64Formatter.Instance;
            }

            if ( type == typeof(short) )
            {
                return Int16Formatter.Instance;
            }

            if ( type == typeof(sbyte) )
            {
                return SByteFormatter.Instance;
            }

            if ( type == typeof(uint) )
            {
                return UInt32Formatter.Instance;
            }

            if ( type == typeof(ulong) )
            {
                return UInt64Formatter.Instance;
            }

            if ( type == typeof(ushort) )
            {
                return UInt16Formatter.Instance;
            }

            if ( type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>) )
            {
                return (IFormatter) Activator.CreateInstance(
                    typeof(NullableFormatter<,>).MakeGenericType( typeof(TRole), type.GetGenericArguments()[0] ) );
            }

            return null;
        }

        private static Type FindConstructedType( Type type, Type genericTypeDefinition )
        {
            if ( genericTypeDefinition.IsInterface )
            {
                if ( type.IsGenericType && type.GetGenericTypeDefinition() == genericTypeDefinition )
                {
                    return type;
                }

                foreach ( var implementedInterface in type.GetInterfaces() )
                {
                    if ( implementedInterface.IsGenericType && implementedInterface.GetGenericTypeDefinition() == genericTypeDefinition )
                    {
                        return implementedInterface;
                    }
                }

                return null;
            }

            for ( var t = type; t != null; t = t.BaseType )
            {
                if ( t.IsGenericType && t.GetGenericTypeDefinition() == genericTypeDefinition )
                {
                    return t;
                }
            }

            return null;
        }

        /// <summary>
        /// Wraps the formatter of a base type or interface into a formatter of the given type.
        /// </summary>
        private static IFormatter Convert( Type targetType, Type sourceType, IFormatter formatter )
        {
            if ( targetType == sourceType )
            {
                return formatter;
            }

            return (IFormatter) Activator.CreateInstance(
                typeof(FormatterConverter<,>).MakeGenericType( targetType, sourceType ),
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                null,
                new object[] { formatter },
                null );
        }
    }
}
